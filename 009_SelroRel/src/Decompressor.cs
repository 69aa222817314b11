/*
 * Turns the contents of a compressed MemoryStream back into a byte array, for GZip, Brotli and raw
 * Deflate data. Each method rewinds the input, wraps it in a decompressing stream, copies the
 * output in 81920-byte chunks while honouring the cancellation token, and returns the collected
 * bytes.
 */
using System.Buffers;
using System.IO.Compression;
using BrotliSharpLib;

namespace SelroRel
{
	class Decompressor
	{
		public static async Task<byte[]> GZip(MemoryStream inputStream, CancellationToken cancel = default)
		{
			// Rewinding is needed because a caller that has just written the compressed bytes
			// leaves Position at the end, and then there would be nothing to read.
			inputStream.Position = 0;

			using MemoryStream outputStream = new();
			using GZipStream compressionStream = new(inputStream, CompressionMode.Decompress);

			// The GZipStream is created without leaveOpen, so disposing it on return also disposes
			// inputStream, and the caller cannot reuse that stream afterwards.
			await compressionStream.CopyToAsync(outputStream, 81920, cancel);
			return outputStream.ToArray();
		}

		public static async Task<byte[]> Brotli(MemoryStream inputStream, CancellationToken cancel = default)
		{
			inputStream.Position = 0;

			using MemoryStream outputStream = new();
			using BrotliStream compressionStream = new(inputStream, CompressionMode.Decompress);

			await compressionStream.CopyToAsync(outputStream, 81920, cancel);
			return outputStream.ToArray();
		}

		public static async Task<byte[]> Deflate(MemoryStream inputStream, CancellationToken cancel = default)
		{
			inputStream.Position = 0;

			using MemoryStream outputStream = new();
			using DeflateStream compressionStream = new(inputStream, CompressionMode.Decompress);

			await compressionStream.CopyToAsync(outputStream, 81920, cancel);
			return outputStream.ToArray();
		}
    }
}
