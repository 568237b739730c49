#!/bin/bash
# 构建库和示例并测试：编译 LD_PRELOAD 库，注册表放在本次运行的目录下，在 Xvfb 中运行 dotnet test
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
export MONO_REGISTRY_PATH=$(mktemp -d) LD_PRELOAD=$PWD/stubs/ptyshim.so
dotnet build example -v q -nologo
xvfb-run -a dotnet test tests
