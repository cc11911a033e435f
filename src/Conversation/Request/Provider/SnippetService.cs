using WelriFen.Extension.Conversation.Model;
using WelriFen.Extension.Conversation.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelriFen.Extension.Conversation.Request.Provider
{
    /// <summary>
    /// Collects context snippets from its providers within a fixed token budget.
    /// </summary>
    internal class SnippetService
    {
        private const int MAX_TOKENS = 1024 * 3;

        private readonly List<ISnippetProvider> SnippetProviders;

        public SnippetService()
        {
            // Sorting by descending Priority means higher-priority providers fill the budget
            // first. For example, priorities 2 and 5 give the order 5 then 2.
            this.SnippetProviders = new List<ISnippetProvider>
            {
                new PathSnippetProvider(),
                new RelatedSnippetProvider()
            };
            this.SnippetProviders.Sort((x, y) => { return y.Priority - x.Priority; });
        }

        /// <summary>
        /// Asks each provider in priority order whether it supports the context and awaits its
        /// snippets one provider at a time. Snippets are taken greedily: one that does not fit is
        /// skipped, yet smaller later ones can still fit. With a budget of 1536, sizes 1000, 700
        /// and 400 give 1000 (536 left), skip 700, then take 400 (136 left).
        /// </summary>
        public async Task<List<CodeSnippet>> CalculateSnippetsAsync(ChatAgentContext context)
        {
            var finalSnippets = new List<CodeSnippet>();
            // The budget is 1024 × 1.5 = 1536 tokens, held as a double.
            var additionalTokenSpace = 1024 * 1.5;
            foreach (var provider in this.SnippetProviders)
            {
                if (await provider.SupportAsync(context))
                {
                    var snippets = await provider.GetSnippetsAsync(context);
                    foreach (var snippet in snippets)
                    {
                        // Stops taking snippets from this provider once the budget is exhausted.
                        if (additionalTokenSpace <= 0) { break; }
                        var snippetTokenSpace = RegexUtils.GetTokenNum(snippet.Snippet);
                        if (snippetTokenSpace <= additionalTokenSpace)
                        {
                            additionalTokenSpace -= snippetTokenSpace;
                            finalSnippets.Add(snippet);
                        }
                    }
                    // A snippet is only subtracted when it fits, so the budget never goes below 0.
                    // This outer break therefore fires only when it lands on exactly 0, and
                    // otherwise later providers are still asked.
                    if (additionalTokenSpace <= 0) { break; }
                }
            }

            return finalSnippets;
        }
    }
}
