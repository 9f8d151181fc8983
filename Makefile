# Builds the program, the stand-in reader library (stubs/) beside it and the tests.
OUT = src/bin/Debug/net48
TEST_OUT = tests/bin/Debug/net48
RUNNER = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
CARD = $(CURDIR)/card.txt

build:
	dotnet build tests
	gcc -shared -fPIC -o $(OUT)/libfelica_for_vb.so stubs/felica_for_vb.c
	cp $(OUT)/libfelica_for_vb.so $(TEST_OUT)/

test: build
	cd $(TEST_OUT) && MONO_IOMAP=all xvfb-run -a mono $(RUNNER) FelicaTest.Tests.dll -noshadow

run: build
	FELICA_STUB_CARD=$(CARD) MONO_IOMAP=all mono $(OUT)/FelicaTest.exe

.PHONY: build test run
