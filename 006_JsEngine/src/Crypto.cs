/*
 * Exposes RSA key handling and modal Windows Forms prompts to scripts run by a Jint engine.
 * CryptoContext keeps RSA key pairs in a dictionary keyed by an incrementing id, so a script first
 * calls Crypto_CreateKeyPair and then passes the returned id to Crypto_GetPublicKey or
 * Crypto_Decrypt. SetupJSEngine must run on the engine before a script can reach any of these
 * methods.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace JsEngine
{
    public static class Commands
    {
        public static string[] GetPasswords(string header, string[] descriptions)
        {
            using (FormsProgram formsProgram = new FormsProgram(header, descriptions))
            {
                // Raising the form and making it topmost keeps the modal prompt in front of other
                // windows; any result other than OK falls through to the null return.
                formsProgram.BringToFront();
                formsProgram.TopMost = true;

                if (formsProgram.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return formsProgram.Passwords();
                }
            }

            return null;
        }

        public static string GetCombobox(string header, string[] lst, string def)
        {
            using (FormsProgram formsProgram = new FormsProgram(header, def, lst))
            {
                formsProgram.BringToFront();
                formsProgram.TopMost = true;

                if (formsProgram.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return formsProgram.SelectedEntry;
                }
            }

            return null;
        }

        public static bool DisplayMessageBox(string text, string caption)
        {
            // True only when the user presses OK; Cancel or closing the box gives false.
            return System.Windows.Forms.MessageBox.Show(text, caption, System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Hand, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.OK;
        }
    }

    public static class Crypto
    {
        public static byte[] CreateRSAPrivateBlob(int keySize)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keySize))
            {

                // Passing true includes the private parameters, so the blob holds the full key
                // pair.
                byte[] privateKeyBlob = rsa.ExportCspBlob(true);

                return privateKeyBlob;
            }
        }

        public static byte[] GetRSAPublicBlob(byte[] privateKeyBlob)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(privateKeyBlob);
                return rsa.ExportCspBlob(false);
            }
        }
    }

    public class CryptoContext
    {
        public struct PublicKeyRSA
        {
            public string e;
            public string n;
            public string kty;
        }

        uint keyPairId;
        /// <summary>
        /// Pre-increments, so the first id is 1; once the uint wraps past its maximum the ids
        /// restart at 0, and Add throws for an id still in the dictionary.
        /// </summary>
        uint KeyPairIdGenerated => ++keyPairId;
        readonly System.Collections.Generic.Dictionary<ulong, System.Security.Cryptography.RSA> keyPairs = new System.Collections.Generic.Dictionary<ulong, System.Security.Cryptography.RSA>();

        public uint Crypto_CreateKeyPair()
        {
            var keyPairId = KeyPairIdGenerated;
            keyPairs.Add(keyPairId, RSA.Create(2048));
            return keyPairId;
        }

        public PublicKeyRSA Crypto_GetPublicKey(uint keyPairId)
        {
            // An id never returned by Crypto_CreateKeyPair makes the indexer throw
            // KeyNotFoundException.
            var keyPair = keyPairs[keyPairId];
            // Exponent and modulus go out base64url-encoded under JWK member names; the exponent
            // bytes 01 00 01 become AQAB.
            PublicKeyRSA publicKey = new PublicKeyRSA
            {
                e = Helpers.ByteConverters.Base64UrlEncode(keyPair.ExportParameters(false).Exponent),
                n = Helpers.ByteConverters.Base64UrlEncode(keyPair.ExportParameters(false).Modulus),
                kty = "RSA"
            };
            return publicKey;
        }

        public string Crypto_Decrypt(uint keyPairId, string cipherText)
        {
            var keyPair = keyPairs[keyPairId];
            return (string)Jose.JWT.Decode(
                cipherText,
                keyPair);
        }

        public static Jint.Native.JsValue CreateRSAPrivateBlob(int keySize)
        {
            byte[] rv = Crypto.CreateRSAPrivateBlob(keySize);
            return ExtraJsFunctions.ToUint8Array(rv);
        }


        public void SetupJSEngine(Jint.Engine engine)
        {
            // Binds every instance method, public or not, whose name starts with Crypto_ to this
            // object and registers it under its full method name, so scripts call
            // Crypto_CreateKeyPair directly; the static CreateRSAPrivateBlob is excluded by the
            // Instance flag and added separately.
            this.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(method => method.Name.StartsWith("Crypto_")).ToList()
                .ForEach(method => engine.SetMethod(method, this));

            engine.SetMethod(new Func<int, Jint.Native.JsValue>(CreateRSAPrivateBlob));
        }
    }
}
