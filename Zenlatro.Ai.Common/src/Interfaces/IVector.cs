/*
 * Contract for turning a piece of text into a float vector asynchronously.
 */
using System.Threading.Tasks;

namespace Zenlatro.Ai.Common.Interfaces;

public interface IVector
{
    Task<float[]> GetVector(string text);
}
