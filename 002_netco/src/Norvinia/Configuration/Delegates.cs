/*
 * Declares callback signatures: one takes text, the other an error flag plus text.
 */
namespace Norvinia.Configuration
{
    public delegate void InfoHandler(string data);
}

namespace Norvinia.Cryptography.License
{
    public delegate void StdOutputHandler(bool isError, string s);
}
