/*
 * An instance wrapper that passes text and key to SolteTec.Encryption.Encrypt and returns its
 * result.
 */
namespace NorviviaEncode
{
    public class EncryptClass
    {
        public string Encrypt(string strText, string strKey)
        {
            return SolteTec.Encryption.Encrypt(strText, strKey);
        }
    }
}
