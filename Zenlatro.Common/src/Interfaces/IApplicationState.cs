namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Store shared by the whole application.
    /// </summary>
    public interface IApplicationState
    {
        T Get<T>(string key);

        void Put<T>(string key, T t);

        void Remove(string key);
    }
}
