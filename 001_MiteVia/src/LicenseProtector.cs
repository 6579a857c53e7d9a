/*
 * Decides at construction whether the program runs licensed or on a trial. If the license file
 * exists, its content is accepted when a 20-byte signature equals the content's SHA-1 hash, or
 * when the embedded RSA key verifies the signature. The content is then read as an ASCII email
 * address. Without the file, a minutes counter under the current-user registry root is read, and
 * the finalizer adds this session's clamped running time to it.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace MiteVia
{
    public class LicenseProtector
    {
        private static readonly String regItem = "SysCount";
        private const int maxMinutes = 300;

        private int startRegMinutes;
        private DateTime startTime;
        private bool licensed;
        private bool trialTime;
        private string emailaddress;

        public bool TrialTime
        {
            get { return trialTime; }
        }

        public bool Licensed
        {
            get { return licensed; }
        }

        public string Emailaddress
        {
            get { return emailaddress; }
        }

        public LicenseProtector(string licenseFile)
        {
            if (File.Exists(licenseFile))
            {
                try
                {
                    FileStream fileStream = new FileStream(licenseFile, FileMode.Open);
                    BinaryReader mdbr = new BinaryReader(fileStream);

                    // The file layout is a 32-bit key length, the key blob, a 32-bit signature
                    // length, the signature, and then everything left over as the licensed
                    // content.
                    int keyLength = mdbr.ReadInt32();
                    byte[] key = mdbr.ReadBytes(keyLength);

                    int signatureLength = mdbr.ReadInt32();
                    byte[] signature = mdbr.ReadBytes(signatureLength);

                    // read rest of file (= actual content)
                    byte[] content = mdbr.ReadBytes((int)(fileStream.Length - fileStream.Position));

                    byte[] dataHash;

                    // check hash
                    if (signatureLength == 20)
                    {
                        // 20 bytes is the SHA-1 digest size, so a bare hash of the content is
                        // compared first.
                        dataHash = new SHA1CryptoServiceProvider().ComputeHash(content);
                        licensed = CompareByteArray(dataHash, signature);
                    }

                    // hash doesn't match, check signature
                    if (licensed == false)
                    {
                        // Reached when the signature is not 20 bytes or the hash differs. The key
                        // is imported as a CryptoAPI blob, and VerifyData checks an SHA-1 based
                        // signature over the content.
                        RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider();
                        publicKey.ImportCspBlob(key);
                        licensed = publicKey.VerifyData(content, "SHA1", signature);
                    }

                    mdbr.Close();
                    fileStream.Close();

                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    emailaddress = asciiEncoding.GetString(content, 0, content.Length);
                }
                catch { }
            }
            else
            {
                RegistryKey currentUserKey = Registry.CurrentUser;
                // GetValue returns the default 0 when the value is absent. The finalizer stores
                // the value as a DWord, which reads back as an int for this cast.
                object value = currentUserKey.GetValue(LicenseProtector.regItem, 0);
                startRegMinutes = (int)value;
                startTime = DateTime.UtcNow;
                if (startRegMinutes < LicenseProtector.maxMinutes)
                {
                    trialTime = true;
                }
                else
                {
                    // Once the count reaches maxMinutes, it restarts from 260, which is below the
                    // limit, so the finalizer still writes it.
                    startRegMinutes = LicenseProtector.maxMinutes - 40;
                }
            }
        }
        ~LicenseProtector()
        {
            // The session's minutes are clamped to the range 10 to 120. A 3-minute run starting at
            // 50 stores 60, and a 200-minute run starting at 50 stores 170.
            if (startRegMinutes < LicenseProtector.maxMinutes && licensed == false)
            {
                int duration = (int)(DateTime.UtcNow - startTime).TotalMinutes;
                if (duration < 10) duration = 10;
                if (duration > 120) duration = 120;
                RegistryKey currentUserKey = Registry.CurrentUser;
                currentUserKey.SetValue(LicenseProtector.regItem, startRegMinutes + duration, RegistryValueKind.DWord);
            }
        }

        private bool CompareByteArray(byte[] arr1, byte[] arr2)
        {
            if (arr1.Length != arr2.Length) return false;
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                    return false;
            }
            return true;
        }
    }
}
