TESTS := tests/Bribetro.Rs232.Omron.Tests

.PHONY: build test

build:
	dotnet build $(TESTS)

test: build
	dotnet test --no-build $(TESTS)
