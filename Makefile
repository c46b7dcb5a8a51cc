# Builds the service, the stand-ins in stubs/ and the tests, runs the tests, and starts and stops
# the built service under mono-service in run/.
RUN = $(CURDIR)/run
STUBS = $(CURDIR)/stubs
ENV = MONO_IOMAP=all LD_PRELOAD=$(STUBS)/libKernel32.so LD_LIBRARY_PATH=$(STUBS)
SERVICE = src/bin/Release/net48/DCHUService.exe

test: stubs
	$(ENV) dotnet test tests -c Release

build: stubs
	dotnet build src -c Release

stubs:
	gcc -shared -fPIC -Wall -o stubs/libInsydeDCHU.so stubs/InsydeDCHU.c
	gcc -shared -fPIC -Wall -o stubs/libKernel32.so stubs/Kernel32.c

start: build
	mkdir -p $(RUN)/eventlog
	cd $(RUN) && MONO_EVENTLOG_TYPE=local:$(RUN)/eventlog $(ENV) mono-service -l:$(RUN)/service.lock -d:$(RUN) $(CURDIR)/$(SERVICE)

stop:
	kill $$(cat $(RUN)/service.lock)

.PHONY: test build stubs start stop
