// Stand-in for the RegistrationHelpers namespace: the values it is given are hidden settings, and
// it decodes nothing.
namespace RegistrationHelpers
{
    public static class EncryptDecrypt
    {
        public static string Decrypt(string value) => value;
    }
}
