/*
 * Builds license strings that tie this device's hardware id to one printer, joined with "|" under
 * a connection tag (bluetooth, ip or linkos), and opens print codes issued for those licenses.
 * Each ValidateAndDecrypt method rebuilds the same license and passes it to DecryptPrintCode, so a
 * code opens only when every field matches the license it was issued for. The decrypted plaintext
 * must hold the license's UTF-8 bytes, a zero byte, the printer data and then padding. A malformed
 * or mismatched code gives null.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Seagull.Mobile.PrintPortal
{
    /// <summary>
    /// Builds print licenses for this device and a printer, and opens the print codes a server
    /// issues for them: Base64 of Blowfish ECB ciphertext keyed with the SHA-256 of the license.
    /// </summary>
    public class BTPrintLicenseSupport
    {
        private readonly string _hardwareId;

        public BTPrintLicenseSupport(string hardwareId)
        {
            _hardwareId = hardwareId;
        }

        public string CreateBluetoothPrinterLicense(BluetoothPrinterData printer)
        {
            // With hardware id "h1", name "P1" and address "A1" this gives "bluetooth|h1|P1|A1".
            // Decryption rebuilds exactly this text, so changing the order, separator or tag
            // changes which codes open.
            return string.Join("|", "bluetooth", _hardwareId, printer.PrinterName, printer.PrinterAddress);
        }

        public string CreateIPPrintLicense(string model, string ipAddress, int port)
        {
            return string.Join("|", "ip", _hardwareId, model, ipAddress, port.ToString(CultureInfo.InvariantCulture));
        }

        public string CreateLinkOSPrinterLicense(string printerName, string printerAddress)
        {
            return string.Join("|", "linkos", _hardwareId, printerName, printerAddress);
        }

        public byte[] ValidateAndDecryptPrintCodeForBluetoothPrinter(string printCode, BluetoothPrinterData printer)
        {
            return DecryptPrintCode(printCode, CreateBluetoothPrinterLicense(printer));
        }

        public byte[] ValidateAndDecryptPrintCodeForIPPrinter(string printCode, string model, string ipAddress, int port)
        {
            return DecryptPrintCode(printCode, CreateIPPrintLicense(model, ipAddress, port));
        }

        public byte[] ValidateAndDecryptPrintCodeForLinkOSPrinter(string printCode, string printerName, string printerAddress)
        {
            return DecryptPrintCode(printCode, CreateLinkOSPrinterLicense(printerName, printerAddress));
        }

        /// <summary>
        /// Decrypts the code with the license's key; returns the printer data after "license, 0x00",
        /// or null when the code is not Base64, not whole blocks, badly padded or for another license.
        /// </summary>
        private static byte[] DecryptPrintCode(string printCode, string license)
        {
            if (printCode == null)
            {
                return null;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(printCode);
            }
            catch (FormatException)
            {
                return null;
            }
            // Blowfish works on 8-byte blocks, so empty data or a partial block is rejected. This
            // also guarantees that a last byte exists for the padding check.
            if (data.Length == 0 || data.Length % 8 != 0)
            {
                return null;
            }

            // The same bytes supply both the key, through their 32-byte SHA-256 hash, and the
            // prefix the plaintext must start with.
            byte[] licenseBytes = Encoding.UTF8.GetBytes(license);
            BlowfishCTX ctx = new BlowfishCTX();
            using (SHA256 sha = SHA256.Create())
            {
                Blowfish.Init(ctx, sha.ComputeHash(licenseBytes));
            }
            for (int i = 0; i < data.Length; i += 8)
            {
                long xl = ReadHalf(data, i);
                long xr = ReadHalf(data, i + 4);
                Blowfish.Decrypt(ctx, ref xl, ref xr);
                WriteHalf(data, i, xl);
                WriteHalf(data, i + 4, xr);
            }

            // The last byte n must be 1 to 8, and the last n bytes must all equal n; 20 plaintext
            // bytes padded to 24 end in four 0x04 bytes.
            int pad = data[data.Length - 1];
            if (pad < 1 || pad > 8)
            {
                return null;
            }
            for (int i = data.Length - pad; i < data.Length; i++)
            {
                if (data[i] != pad)
                {
                    return null;
                }
            }

            // With a 22-byte license, 32 decrypted bytes and pad 3, end is 29 and prefix is 23.
            // Byte 22 must be zero, and bytes 23 to 28 become 6 bytes of printer data.
            int prefix = licenseBytes.Length + 1;
            int end = data.Length - pad;
            if (end < prefix || data[licenseBytes.Length] != 0)
            {
                return null;
            }
            for (int i = 0; i < licenseBytes.Length; i++)
            {
                if (data[i] != licenseBytes[i])
                {
                    return null;
                }
            }

            byte[] printerData = new byte[end - prefix];
            Array.Copy(data, prefix, printerData, 0, printerData.Length);
            return printerData;
        }

        private static long ReadHalf(byte[] b, int i)
        {
            // Widening to long keeps the value in 0 to 0xFFFFFFFF, even when the top bit is set.
            return ((long)b[i] << 24) | ((long)b[i + 1] << 16) | ((long)b[i + 2] << 8) | b[i + 3];
        }

        private static void WriteHalf(byte[] b, int i, long v)
        {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }
    }
}
