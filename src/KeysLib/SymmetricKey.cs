using System;
using System.Linq;
using System.Security.Cryptography;

namespace KeysLib
{
    /* Key material of a symmetric algorithm: its key, then its IV */
    [Serializable]
    public class SymmetricKey
    {
        public readonly KeyAlgorithms Algorithm;
        public readonly byte[] Material;

        public SymmetricKey(KeyAlgorithms algorithm, byte[] arrMaterial)
        {
            Algorithm = algorithm;
            Material = arrMaterial;
        }

        internal SymmetricAlgorithm CreateAlgorithm()
        {
            // KeyAlgorithms.TripleDes is the only algorithm: 192-bit key, 64-bit IV
            SymmetricAlgorithm alg = TripleDES.Create();
            alg.Key = Material.Take(alg.KeySize / 8).ToArray();
            alg.IV = Material.Skip(alg.KeySize / 8).Take(alg.BlockSize / 8).ToArray();
            return alg;
        }
    }
}
