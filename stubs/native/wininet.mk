# Rules for the wininet.dll and CellCore.dll stand-ins, to be merged into stubs/native/Makefile
# (OUT, CC and CFLAGS come from there). libwininet.so uses the SetLastError of libcoredll.so in OUT.
# Mono looks for DllImport("CellCore.dll") as libCellCore.so and for DllImport("cellcore") as libcellcore.so.

$(OUT)/libwininet.so: wininet.c $(OUT)/libcoredll.so
	$(CC) $(CFLAGS) -shared -fPIC -o $@ wininet.c -L$(OUT) -lcoredll -lcurl -lpthread -Wl,-rpath,'$$ORIGIN'

$(OUT)/libcellcore.so: cellcore.c
	$(CC) $(CFLAGS) -shared -fPIC -o $@ cellcore.c

$(OUT)/libCellCore.so: $(OUT)/libcellcore.so
	ln -sf libcellcore.so $@
