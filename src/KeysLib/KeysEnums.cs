/*
 * Choices for key algorithm, key size in bits, hash encoding and hash algorithm, each enum holding
 * exactly one member.
 */
namespace KeysLib
{
    public enum KeyAlgorithms
    {
        TripleDes
    }

    public enum SizeOfKey
    {
        Key256Bits = 256
    }

    public enum HashEncoding
    {
        HexString
    }

    public enum HashAlgorithms
    {
        Md5
    }
}
