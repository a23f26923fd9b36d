#!/usr/bin/env bash
# A stand-in for ElraTro's download feed: makes the folder ELRATRO_DOWNLOAD_FEED points at, with
# installer.json naming the installer stand-in (two versions) by its real SHA-256 and size, and a
# local file for every prerequisite and SQL Server Express item, so that no run reaches the internet.
# The prerequisite and SQL Server files are small text files, not Microsoft's installers: the
# signature check (Trust.IsSignedBy) refuses them, as it refuses anything under Mono.
# Usage: make-feed.sh <feed folder> <version> <installer.exe> <earlier version> <earlier installer.exe>
set -eu
feed=$1 version=$2 installer=$3 earlier=$4 earlierInstaller=$5
mkdir -p "$feed/prereq" "$feed/sql"

cp "$installer" "$feed/ElraTro-Setup-$version.exe"
cp "$earlierInstaller" "$feed/ElraTro-Setup-$earlier.exe"
for f in prereq/dotnet-runtime-8-win-x64.exe prereq/aspnetcore-runtime-8-win-x64.exe sql/SQL2022-SSEI-Expr.exe sql/SQLEXPR_x64_ENU.exe; do
  printf 'A stand-in for %s from the ElraTro download feed: not a Microsoft installer.\n' "$(basename "$f")" > "$feed/$f"
done

# "url", "fileName", "sha256" and "size" of one feed file, as DownloadItem / Prerequisite read them.
item() {
  printf '"url": "%s", "fileName": "%s", "sha256": "%s", "size": %s' \
    "$1" "$(basename "$1")" "$(sha256sum "$feed/$1" | cut -d' ' -f1)" "$(stat -c %s "$feed/$1")"
}

cat > "$feed/installer.json.tmp" <<JSON
{
  "version": "$version",
  "releaseDate": "2026-11-20",
  "releaseNotes": "Installer stand-in, latest version.",
  "lastMigration": "20261101093000_AddEwayBillFields",
  "installer": { $(item "ElraTro-Setup-$version.exe") },
  "versions": [
    {
      "version": "$earlier",
      "releaseDate": "2026-06-02",
      "releaseNotes": "Installer stand-in, earlier version.",
      "lastMigration": "20260515110000_AddGstReturns",
      "installer": { $(item "ElraTro-Setup-$earlier.exe") }
    }
  ],
  "prerequisites": [
    {
      "id": "dotnet8", "name": "Microsoft .NET 8 Runtime (x64)", $(item prereq/dotnet-runtime-8-win-x64.exe),
      "args": "/install /quiet /norestart", "framework": "Microsoft.NETCore.App", "versionPrefix": "8."
    },
    {
      "id": "aspnet8", "name": "Microsoft ASP.NET Core 8 Runtime (x64)", $(item prereq/aspnetcore-runtime-8-win-x64.exe),
      "args": "/install /quiet /norestart", "framework": "Microsoft.AspNetCore.App", "versionPrefix": "8."
    }
  ],
  "sqlExpress": { $(item sql/SQL2022-SSEI-Expr.exe) },
  "sqlExpressMedia": { $(item sql/SQLEXPR_x64_ENU.exe) }
}
JSON
mv "$feed/installer.json.tmp" "$feed/installer.json"
echo "Feed stand-in: $feed/installer.json ($version, $earlier)"
