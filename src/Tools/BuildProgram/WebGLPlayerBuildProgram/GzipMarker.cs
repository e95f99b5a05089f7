/*
 * Copies a gzip file and inserts a fixed comment into its header. Run walks the optional header
 * fields of the gzip format to find where the comment field belongs. It sets the comment flag,
 * then writes the header up to that point, the new comment, and the rest of the file. Any existing
 * comment is left out. Input whose fields run past the end of the data throws
 * InvalidDataException.
 */
namespace WebGLPlayerBuildProgram
{
    using System.IO;
    using System.Text;
    using Bee.Core;
    using NiceIO;

    class GzipMarker
    {
        static void Run(CSharpActionContext context)
        {
            var input = context.Inputs[0];
            var errorMessage = $"Cannot add gzip comment to {input}. Unexpected gzip file format.";
            var gzipData = input.ReadAllBytes();

            // The fixed gzip header is 10 bytes long, and byte 3 holds the flags.
            var startPosition = 10;
            var endPadding = 0;
            if (startPosition > gzipData.Length)
                throw new InvalidDataException();

            var flags = gzipData[3];

            // When the extra-field flag is set, a two-byte little-endian length precedes that many
            // bytes. For example, bytes 5,0 move the position from 10 to 17.
            if ((flags & 0x04) != 0)
            {
                if (startPosition + 2 > gzipData.Length)
                    throw new InvalidDataException(errorMessage);
                startPosition += 2 + gzipData[startPosition] + (gzipData[startPosition + 1] << 8);
                if (startPosition > gzipData.Length)
                    throw new InvalidDataException(errorMessage);
            }

            // When the name flag is set, the zero-terminated file name is skipped, including its
            // terminator.
            if ((flags & 0x08) != 0)
            {
                while (startPosition < gzipData.Length && gzipData[startPosition] != 0)
                    ++startPosition;
                if (startPosition + 1 > gzipData.Length)
                    throw new InvalidDataException(errorMessage);
                ++startPosition;
            }

            // An existing comment is measured in endPadding rather than startPosition. The new
            // comment takes its place, and the old bytes, terminator included, are skipped in the
            // output.
            if ((flags & 0x10) != 0)
            {
                while (startPosition + endPadding < gzipData.Length && gzipData[startPosition + endPadding] != 0)
                    ++endPadding;
                if (startPosition + endPadding + 1 > gzipData.Length)
                    throw new InvalidDataException(errorMessage);
                ++endPadding;
            }

            using (var stream = new BinaryWriter(File.Open(context.Targets[0].ToString(), FileMode.Create)))
            {
                // The comment flag is set in the buffer before the header bytes are copied, so the
                // output declares its comment.
                gzipData[3] |= 0x10;

                stream.Write(gzipData, 0, startPosition);
                // The comment is zero-terminated, as the comment field requires.
                stream.Write(Encoding.UTF8.GetBytes("UnityWeb Compressed Content (gzip)\0"));
                stream.Write(gzipData, startPosition + endPadding, gzipData.Length - startPosition - endPadding);
            }
        }

        public static NPath Setup(NPath inputPath, NPath outputPath)
        {
            var backend = Backend.Current;
            var action = new CSharpActionArgs
            {
                Name = "GzipMarker",
                DisplayName = "Adding Gzip Headers",
                Outputs =
                {
                    outputPath
                },
                Inputs =
                {
                    inputPath
                },
                Method = Run
            };

            backend.AddCSharpAction(action);

            return outputPath;
        }
    }
}
