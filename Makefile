# Builds the helper and the stand-in in stubs/, and runs the tests under Xvfb.
build:
	dotnet build src/HotkeyWindow.csproj
	gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lX11 -lpthread
	ln -sf libuser32.so stubs/libwtsapi32.so

test: build
	xvfb-run -a dotnet test tests

.PHONY: build test
