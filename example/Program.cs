/*
 * Takes a collections file path and a text, opens the shared handler on that file, encrypts and
 * decrypts the text, then stores a Profile holding the text in a file beside the collections file
 * and reads it back before closing the handler.
 */
using System;
using System.Text;
using CyreZo;

namespace Example
{
    [Serializable]
    public class Profile
    {
        public string Name;
        public DateTime Saved;
    }

    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: mono Example.exe COLLECTIONS-FILE TEXT");
                return 1;
            }
            string strProfilePath = args[0] + ".profile";
            EncDecHandler encDec = EncDecHandler.Instance;

            // Open must come before any encryption or profile call; false opens local encrypted
            // collections, as in the tests, not a plain vendor file.
            encDec.Open(args[0], false);
            string strCipher = encDec.EncryptString(args[1], Encoding.UTF8);
            Console.WriteLine("Encrypted: " + strCipher);
            Console.WriteLine("Decrypted: " + encDec.DecryptString(strCipher, Encoding.UTF8));

            encDec.SerializeProfile(new Profile { Name = args[1], Saved = DateTime.Now }, strProfilePath);
            Profile profile = (Profile)encDec.DeSerializeProfile(strProfilePath);
            Console.WriteLine("Profile: " + profile.Name + ", saved " + profile.Saved);
            encDec.Close();
            return 0;
        }
    }
}
