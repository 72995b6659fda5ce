TESTS := tests/Bribetro.Rs232.Omron.Tests
PRELOAD := $(CURDIR)/stubs/ptyserial.so

.PHONY: build test example

build: $(PRELOAD)
	dotnet build $(TESTS)
	dotnet build example

$(PRELOAD): stubs/ptyserial.c
	gcc -shared -fPIC -O2 -o $@ $< -ldl

test: build
	LD_PRELOAD=$(PRELOAD) dotnet test --no-build $(TESTS)

# The PLC stand-in on COM1 in the example's working directory, the example, then the stand-in stops.
example: build
	cd example && rm -f COM1 && { python3 ../stubs/plc.py 1 & pid=$$!; \
	until [ -e COM1 ] || ! kill -0 $$pid; do sleep 0.1; done; \
	LD_PRELOAD=$(PRELOAD) mono bin/Debug/net48/Example.exe; rc=$$?; \
	kill $$pid; wait $$pid; exit $$rc; }
