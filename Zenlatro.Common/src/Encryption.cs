/*
 * Declares a progress callback with an int minimum, long maximum and int current value.
 */
namespace Zenlatro.Common
{
    public delegate void CryptoProgressEvent(
        int min,
        long max,
        int value);
}
