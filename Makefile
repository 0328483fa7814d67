# Builds the helper and the stand-in desktop of stubs/ into build/; `make test` also runs the tests.
STUB_C = gcc -Wall -O2 -o $@ $< -lX11

all: helper build/libuser32.so build/libdwmapi.so build/pond-shell build/pond-window build/UIAutomationClient.dll

helper:
	dotnet build src/PondDesktopHelper.csproj -nologo -v quiet -o build

build/libuser32.so: stubs/user32.c
	@mkdir -p build
	gcc -shared -fPIC -fvisibility=hidden -Wall -O2 -o $@ $< -lX11

build/libdwmapi.so: stubs/dwmapi.c
	@mkdir -p build
	gcc -shared -fPIC -fvisibility=hidden -Wall -O2 -o $@ $<

build/pond-shell: stubs/shell.c stubs/user32.c
	$(STUB_C)

build/pond-window: stubs/window.c stubs/user32.c
	$(STUB_C)

build/UIAutomationTypes.dll: stubs/UIAutomationTypes.cs
	@mkdir -p build
	mcs -nologo -target:library -out:$@ $<

build/UIAutomationClient.dll: stubs/UIAutomationClient.cs build/UIAutomationTypes.dll
	mcs -nologo -target:library -r:WindowsBase -r:build/UIAutomationTypes.dll -out:$@ $<

test: all
	bash tests/run

.PHONY: all helper test
