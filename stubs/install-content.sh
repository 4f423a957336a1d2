#!/usr/bin/env bash
# Installs the Revit 2020 stand-in's content (placeholder family templates) where the code looks:
# <CommonApplicationData>/Autodesk/RVT 2020, which is /usr/share under Mono.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "/usr/share/Autodesk/RVT 2020"
cp -r "$here/Content/Family Templates" "/usr/share/Autodesk/RVT 2020/"
