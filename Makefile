SHELL := /bin/bash
# make test          builds the native stand-ins and every project, then runs the tests
# make run-console   starts ConsoleApplication2 against stubs/bin/dism.exe
# make run-dalrarel  starts DalraRel under Xvfb with stubs/ (REGISTRY=dir holds its settings)
# make run-example   prints the five checks of GetSoftInfo

CONFIG := Release
STUBS := $(CURDIR)/stubs
STUB_ENV := PATH="$(STUBS)/bin:$$PATH" LD_LIBRARY_PATH="$(STUBS)/windows_api:$(STUBS)/user32"
REGISTRY ?= $(CURDIR)/.registry
NUGET = $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
XUNIT = $(NUGET)xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

.PHONY: build test run-console run-dalrarel run-example latestip-localhost

build: stubs/windows_api/libwindows_api.so stubs/user32/libuser32.so
	dotnet build tests/DalraRel.Tests -c $(CONFIG)
	dotnet build DalraRel/src/GetSoftInfoExample -c $(CONFIG)

stubs/windows_api/libwindows_api.so: stubs/windows_api/windows_api.c
	gcc -shared -fPIC -Wall -O2 -o $@ $<

stubs/user32/libuser32.so: stubs/user32/user32.c
	gcc -shared -fPIC -Wall -O2 -o $@ $<

test: build
	set -o pipefail; xvfb-run -a env $(STUB_ENV) mono $(XUNIT) tests/DalraRel.Tests/bin/$(CONFIG)/net48/DalraRel.Tests.dll -parallel none \
	  | tee /dev/stderr | sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' \
	  | awk '{ print "tests: " $$1 - $$2 - $$3 " passed, " $$2 + $$3 " failed" }'

run-console: build
	env $(STUB_ENV) mono ConsoleApplication2/bin/$(CONFIG)/net48/ConsoleApplication2.exe

latestip-localhost:
	MONO_REGISTRY_PATH="$(REGISTRY)" csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalraRel").SetValue("LatestIP", "127.0.0.1");'

run-dalrarel: build
	xvfb-run -a env $(STUB_ENV) MONO_REGISTRY_PATH="$(REGISTRY)" mono DalraRel/src/DalraRel/bin/$(CONFIG)/net48/DalraRel.exe

run-example: build
	mono DalraRel/src/GetSoftInfoExample/bin/$(CONFIG)/net48/GetSoftInfoExample.exe
