/*
 * Declares a callback type that receives one string of information.
 */
namespace Norvinia.Configuration {
    public delegate void InfoHandler(string data);
}
