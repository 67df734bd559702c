/*
 * Declares a callback type that takes an error flag and a text string.
 */
namespace Norvinia.Cryptography.License {
	public delegate void StdOutputHandler(bool isError, string s);
}
