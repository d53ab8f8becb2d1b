/* Stand-in for PrinoVexZipLib.dll, the maker's native inflate library, which can't be had here.
   ZipFile.GetFileContents calls uncompress on a zip entry's raw deflate data; Debian's zlib inflates it. */
#define uncompress zlib_uncompress
#include <zlib.h>
#undef uncompress

int uncompress(unsigned char *dest, int *destLen, const unsigned char *source, int sourceLen)
{
	z_stream stream = {0};
	int status = inflateInit2(&stream, -MAX_WBITS);
	if (status != Z_OK)
		return status;
	stream.next_in = (unsigned char *)source;
	stream.avail_in = sourceLen;
	stream.next_out = dest;
	stream.avail_out = *destLen;
	status = inflate(&stream, Z_FINISH);
	*destLen = stream.total_out;
	inflateEnd(&stream);
	return status == Z_STREAM_END ? Z_OK : status;
}
