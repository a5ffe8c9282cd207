/*
 * Contract for a JPEG codec: decoding gives a nullable unnamed tuple, and encoding takes BGRA
 * pixels plus gray and quality options.
 */
namespace PdfStudio.Core.Writing;

public interface IImageCodec {
    (int, int, byte[])? DecodeJpeg(byte[] data);
    byte[] EncodeJpeg(int width, int height, byte[] bgra, bool gray, int quality);
}
