/*
 * Declares text translation to a target language code, done asynchronously for one string and
 * through a void method over a list of ItemField values. It also offers synchronous and
 * asynchronous ways to get an access token from a subscription key.
 */
using Zenlatro.Interchange.Core.Entities.Item;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IMachineTranslatorService : IBaseService
    {
        Task<string>  Translate(string text, string targetLanguageCode);
        void TranslateItemFields(List<ItemField> fields, string targetLanguageCode);

        string GetAccessToken(string subscriptionKey);
        Task<string> GetAccessTokenAsync(string subscriptionKey);
    }
}
