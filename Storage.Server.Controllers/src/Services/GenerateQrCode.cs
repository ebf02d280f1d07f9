/*
 * Extension method that encodes a string as a QR code with error correction level Q and returns
 * the PNG bytes in a MemoryStream positioned at its start; 20 is the pixels-per-module value
 * passed to GetGraphic.
 */
using QRCoder;

namespace Storage.Server.Controllers.Services
{
    public static class GenerateQrCode
    {
        public static MemoryStream Generate(this string json)
        {
            var qrGenerator   = new QRCodeGenerator();
            var qrCodeData    = qrGenerator.CreateQrCode(json, QRCodeGenerator.ECCLevel.Q);
            var qrCode        = new PngByteQRCode(qrCodeData);
            var bitmapQRCode  = qrCode.GetGraphic(20);
            var result        = new MemoryStream(bitmapQRCode);
            return result;
        }
    }
}
