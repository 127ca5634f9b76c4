#!/usr/bin/env bash
# Publishes both programs, the stand-ins and the tests as Windows executables into out/<project>/.
set -euo pipefail
cd "$(dirname "$0")"
for project in AlraVio.Claude.Launcher/AlraVio.Claude.Launcher.csproj AlraVio.Claude.Runtime/AlraVio.Claude.Runtime.csproj \
    stubs/Host/AlraVio.Claude.Host.csproj stubs/LegacyApp/LegacyApp.csproj tests/AlraVio.Claude.Tests.csproj; do
  dotnet publish "$project" -c Release -o "out/$(basename "$project" .csproj)" -nologo -v quiet
done
