/*
 * Extends asset metadata with the display names of its knowledge buckets, resolved in the caller's
 * language from a shared map of id to translations. The static helper converts a whole list the
 * same way.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Ai
{
    public class TranslatedAiAssetMetadata : AiAssetMetadata
    {
        public static IList<TranslatedAiAssetMetadata> ToTranslatedAiAssetMetadataList(IList<AiAssetMetadata> assets,ConcurrentDictionary<string, TextTranslations> knowledgeBucketNames, LanguagePreference lang)
        {
            // Null or empty input returns an empty list, never null, and the output keeps the
            // input order.
            IList<TranslatedAiAssetMetadata> split = new List<TranslatedAiAssetMetadata>(assets != null ? assets.Count : 0);
            if (!Validator.IsNullOrEmpty(assets))
            {
                foreach (var asset in assets)
                { 
                    split.Add(new TranslatedAiAssetMetadata(asset, knowledgeBucketNames, lang));
                }
            }
            return split;
        }

        public TranslatedAiAssetMetadata() { }
        public TranslatedAiAssetMetadata(AiAssetMetadata src, ConcurrentDictionary<string, TextTranslations> knowledgeBucketNames, LanguagePreference lang) : base(src)
        {
            // KnowledgeBucketNames stays null when the source has no bucket ids.
            if (src != null && !Validator.IsNullOrEmpty(src.KnowledgeBucketIds))
            {
                KnowledgeBucketNames = new List<IdName>(src.KnowledgeBucketIds.Count);
                foreach (var id in src.KnowledgeBucketIds)
                {
                    // Known ids take their translated name, with the id as fallback text, and
                    // unknown ids use the id as the name. For example, ids ["kb1","kb2"] with only
                    // kb1 in the map give (kb1, its translated name) and (kb2, kb2).
                    if  (knowledgeBucketNames != null && knowledgeBucketNames.TryGetValue(id, out TextTranslations text))
                    {
                        KnowledgeBucketNames.Add(new IdName(id,text.GetTranslatedText(lang,id)));
                    }
                    else
                    {
                        KnowledgeBucketNames.Add(new IdName(id,id));
                    }
                }
            }
        }

		public List<IdName> KnowledgeBucketNames { get; set; }

    }

}
