/*
 * Tests the Blowfish routines directly and the device-side decoding of print codes in
 * BTPrintLicenseSupport. MakeCode builds a code in the form the decoder takes: UTF-8 of the
 * license, a NUL byte and the data, padded to a multiple of 8. This is encrypted block by block
 * with Blowfish keyed by the SHA-256 of the license text, then base64 encoded. Decoding gives the
 * data back for the matching hardware id and printer. It gives null for another printer, another
 * hardware id, a changed byte, or text that is not base64.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Seagull.Mobile.PrintPortal.Tests
{
    public class PrintLicenseTests
    {
        private static readonly BluetoothPrinterData Printer =
            new BluetoothPrinterData { PrinterName = "Label1", PrinterAddress = "00:11:22:33:44:55" };

        [Theory]
        [InlineData(0x00, 0x00000000L, 0x4EF99745L, 0x6198DD78L)]
        [InlineData(0xFF, 0xFFFFFFFFL, 0x51866FD5L, 0xB85ECB8AL)]
        public void BlowfishKnownAnswers(byte keyByte, long block, long expectedL, long expectedR)
        {
            // The key is eight copies of keyByte, and both halves start as the same block value.
            // Decrypting must restore both halves exactly.
            BlowfishCTX ctx = new BlowfishCTX();
            Blowfish.Init(ctx, Enumerable.Repeat(keyByte, 8).ToArray());
            long l = block, r = block;
            Blowfish.Encrypt(ctx, ref l, ref r);
            Assert.Equal((expectedL, expectedR), (l, r));
            Blowfish.Decrypt(ctx, ref l, ref r);
            Assert.Equal((block, block), (l, r));
        }

        [Fact]
        public void PrintCodeForThisDeviceAndPrinterGivesItsData()
        {
            string code = MakeCode("bluetooth|HW-1|Label1|00:11:22:33:44:55", "^XA^FDHello^FS^XZ");
            byte[] data = new BTPrintLicenseSupport("HW-1").ValidateAndDecryptPrintCodeForBluetoothPrinter(code, Printer);
            Assert.Equal("^XA^FDHello^FS^XZ", Encoding.UTF8.GetString(data));
        }

        [Fact]
        public void PrintCodeForAnotherPrinterOrDeviceOrDamagedGivesNull()
        {
            string code = MakeCode("bluetooth|HW-1|Label1|00:11:22:33:44:55", "^XA^XZ");
            byte[] changed = Convert.FromBase64String(code);
            // Flipping one bit in the first 8-byte block must make the whole code fail.
            changed[3] ^= 1;
            BluetoothPrinterData other = new BluetoothPrinterData { PrinterName = "Label1", PrinterAddress = "00:11:22:33:44:56" };

            Assert.Null(new BTPrintLicenseSupport("HW-1").ValidateAndDecryptPrintCodeForBluetoothPrinter(code, other));
            Assert.Null(new BTPrintLicenseSupport("HW-2").ValidateAndDecryptPrintCodeForBluetoothPrinter(code, Printer));
            Assert.Null(new BTPrintLicenseSupport("HW-1").ValidateAndDecryptPrintCodeForBluetoothPrinter(Convert.ToBase64String(changed), Printer));
            // Text that is not base64 gives null rather than an exception.
            Assert.Null(new BTPrintLicenseSupport("HW-1").ValidateAndDecryptPrintCodeForBluetoothPrinter("not base64!", Printer));
        }

        private static string MakeCode(string license, string printerData)
        {
            byte[] plain = Encoding.UTF8.GetBytes(license + "\0" + printerData);
            // Always adds 1 to 8 bytes, each holding the pad count. A 13-byte text gets three
            // bytes of 3, and a 16-byte text gets a full block of eight 8s.
            int pad = 8 - plain.Length % 8;
            plain = plain.Concat(Enumerable.Repeat((byte)pad, pad)).ToArray();
            BlowfishCTX ctx = new BlowfishCTX();
            Blowfish.Init(ctx, SHA256.HashData(Encoding.UTF8.GetBytes(license)));
            for (int i = 0; i < plain.Length; i += 8)
            {
                // Each block is split into two big-endian 32-bit halves, held in long values for
                // the Encrypt signature.
                long l = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(i));
                long r = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(i + 4));
                Blowfish.Encrypt(ctx, ref l, ref r);
                // The uint cast keeps the low 32 bits of each encrypted half.
                BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(i), (uint)l);
                BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(i + 4), (uint)r);
            }
            return Convert.ToBase64String(plain);
        }
    }
}
