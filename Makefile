# Builds the stand-in COM server, then the library, its tests and example; runs the tests and the example.
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)

stubs/libole32.so: stubs/itss.c
	cc -shared -fPIC -o $@ $< -lchm

test: stubs/libole32.so
	dotnet test tests
	dotnet run --project example -- tests/help/help.chm /Html/Intro.htm | cmp - tests/help/Html/Intro.htm

.PHONY: test
