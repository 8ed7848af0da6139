#!/usr/bin/env bash
# Installs what the tests need on Debian, builds them and runs every one.
set -euo pipefail
cd "$(dirname "$0")/.."

sudo=""
[ "$(id -u)" = 0 ] || sudo=sudo
$sudo apt-get update
$sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends libgtk-3-0 liblept5 libtesseract5 libpng16-16

dotnet build tests/WWMTool.Tests

# Tesseract's loader looks for its natives in x64/ beside the tests under its Windows build's
# names, and opens libdl.so, which Debian only has as libdl.so.2.
lib() { /sbin/ldconfig -p | awk -v name="$1" '$1 == name { print $NF; exit }'; }
out=tests/WWMTool.Tests/bin/Debug/net10.0
mkdir -p "$out/x64"
ln -sf "$(lib liblept.so.5)" "$out/x64/libleptonica-1.82.0.so"
ln -sf "$(lib libtesseract.so.5)" "$out/x64/libtesseract50.so"
ln -sf "$(lib libdl.so.2)" "$out/libdl.so"

if [ "$(uname -m)" = x86_64 ]; then
    # Leptonica's PNG calls would otherwise bind to OpenCV's own copy of libpng and crash.
    LD_PRELOAD="$(lib libpng16.so.16)" dotnet test tests/WWMTool.Tests --no-build
else
    echo "No OpenCV runtime is served for $(uname -m): the OpenCV tests are left out."
    dotnet test tests/WWMTool.Tests --no-build --filter "Category!=OpenCv"
fi
