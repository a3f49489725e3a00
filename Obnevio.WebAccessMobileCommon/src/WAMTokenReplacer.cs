/*
 * Expands placeholders in text, chiefly an auto-naming counter stored in the user's settings.
 * GetCount caches the counter and marks it used, and each ReplaceTokens overload calls it once
 * past its empty-input check, so all expansions see one number until UpdateCount advances it. One
 * overload delegates to the repository's TokenSubstituter; the string-dictionary overload scans
 * the text itself and also handles a padded-width counter form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileResources;
using System.Text.RegularExpressions;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileCommon.Connection;

namespace Obnevio.WebAccessMobileCommon
{
    public class WAMTokenReplacer
    {
        protected WAMUserSettings m_userSettingsObj;
        protected WAMRepository m_repo;
        /// <summary>
        /// Set by GetCount and cleared by UpdateCount, so the counter advances only if an expansion
        /// read it since the last update.
        /// </summary>
        protected bool usedCount;
        protected string m_count = null;

        public WAMTokenReplacer(WAMRepository repo)
        {
            m_repo = repo;
            m_userSettingsObj = repo.SettingsCache.GetUserSettings(repo, true);
            usedCount = false;
        }

        /// <summary>
        /// An empty setting is treated as 1 and "1" is stored back, so UpdateCount later has a
        /// number to increment.
        /// </summary>
        protected string GetCount()
        {
            usedCount = true;
            if (m_count == null)
            {
                string count = m_userSettingsObj.AutonameCounter;
                if (string.IsNullOrEmpty(count))
                {
                    count = "1";
                    m_userSettingsObj.AutonameCounter = "1";
                }

                m_count = count;
            }

            return m_count;
        }

        /// <summary>
        /// Increments while keeping the width: "007" becomes "008" and "099" becomes "100"; "999"
        /// becomes "1000" because the padding count goes negative and adds no zeros.
        /// </summary>
        public void UpdateCount()
        {
            if (usedCount)
            {
                usedCount = false;
                string count = m_userSettingsObj.AutonameCounter;
                if (string.IsNullOrEmpty(count))
                {
                    // An empty setting means 1 was in use, per GetCount's default, so the next
                    // value is 2.
                    m_userSettingsObj.AutonameCounter = "2";
                }
                else
                {
                    // int.Parse throws FormatException if the stored counter is not an integer.
                    string newCount = (int.Parse(count) + 1).ToString();
                    int subtractcount = count.Length - newCount.Length;
                    StringBuilder addCountString = new StringBuilder();
                    for (int i = 0; i < subtractcount; i++)
                    {
                        addCountString.Append("0");
                    }
                    addCountString.Append(newCount);
                    newCount = addCountString.ToString();
                    m_userSettingsObj.AutonameCounter = newCount;

                }
                m_count = m_userSettingsObj.AutonameCounter;
            }
        }

        public string ReplaceTokens(string originalValue)
        {
            // The cast picks the object-valued overload; a bare null would be ambiguous between
            // the two dictionary overloads.
            return ReplaceTokens(originalValue, (Dictionary<string, object>)null);
        }

        public string ReplaceTokens(string originalValue, Dictionary<string, object> additionalTokens)
        {
            // Returning before GetCount means empty input does not mark the counter as used.
            if (string.IsNullOrEmpty(originalValue))
                return originalValue;
            string count_token = StringTable.GetString("TOKEN_COUNT_TOKENTEXT");
            string count_token_en = StringTable.GetString("_TOKEN_COUNT_TOKENTEXT_EN");
            string count_value = GetCount();

            // Every token is registered both HTML-escaped and raw, and the counter is registered
            // under both the localized and the English name.
            TokenSubstituter substituter = new TokenSubstituter(m_repo.Session);
            TokenDefinition token = new TokenDefinition();
            token.SourceValue = count_value;
            token.SourceLocation = TokenSource.Dynamic;
            token.Format = TokenFormat.EscapedForHtml;
            token.AddName(count_token);
            substituter.RegisterToken(token);
            token = new TokenDefinition();
            token.SourceValue = count_value;
            token.SourceLocation = TokenSource.Dynamic;
            token.Format = TokenFormat.Raw;
            token.AddName(count_token);
            substituter.RegisterToken(token);

            token = new TokenDefinition();
            token.SourceValue = count_value;
            token.SourceLocation = TokenSource.Dynamic;
            token.Format = TokenFormat.EscapedForHtml;
            token.AddName(count_token_en);
            substituter.RegisterToken(token);
            token = new TokenDefinition();
            token.SourceValue = count_value;
            token.SourceLocation = TokenSource.Dynamic;
            token.Format = TokenFormat.Raw;
            token.AddName(count_token_en);
            substituter.RegisterToken(token);

            if (additionalTokens != null)
            {
                foreach (KeyValuePair<string, object> keyValuePair in additionalTokens)
                {
                    token = new TokenDefinition();
                    token.SourceValue = keyValuePair.Value;
                    token.SourceLocation = TokenSource.Dynamic;
                    token.Format = TokenFormat.EscapedForHtml;
                    token.AddName(keyValuePair.Key);
                    substituter.RegisterToken(token);
                    token = new TokenDefinition();
                    token.SourceValue = keyValuePair.Value;
                    token.SourceLocation = TokenSource.Dynamic;
                    token.Format = TokenFormat.Raw;
                    token.AddName(keyValuePair.Key);
                    substituter.RegisterToken(token);
                }
            }

            // Substitution uses a default context built from the repository root folder and the
            // session's locale.
            string formatedText = substituter.SubstituteTokens(originalValue, TokenSubstituter.GetDefaultContext(Folder.GetRootFolder(m_repo.Session)), m_repo.Session.GetSessionLocale());

            return formatedText;
        }

        /// <summary>
        /// Recognizes %(name) and $name$ case-insensitively, treats %%(name) as an escape for the
        /// literal %(name), and pads the counter to width N for %(counter, N) or $counter, N$.
        /// </summary>
        public string ReplaceTokens(string originalValue, Dictionary<string, string> additionalTokens)
        {
            if (string.IsNullOrEmpty(originalValue))
                return originalValue;

            string updatedString = string.Empty;
            Regex regex = null;
            string dynamic_count_token = StringTable.GetString("TOKEN_COUNT_TOKENTEXT");
            string dynamic_count_token_en = StringTable.GetString("_TOKEN_COUNT_TOKENTEXT_EN");

            Dictionary<string, string> tokenDict = new Dictionary<string, string>();
            Dictionary<string, string> hardcodedTextToToken = new Dictionary<string, string>();
            // Rewrites English and localized labels to FileModified and FileExtension, so one
            // additionalTokens entry under the canonical name matches either spelling.
            hardcodedTextToToken["Modification Date"] = "FileModified";
            hardcodedTextToToken[StringTable.GetString("QF_DATE_MODIFIED_TOKEN")] = "FileModified";
            hardcodedTextToToken["Extension"] = "FileExtension";
            hardcodedTextToToken[StringTable.GetString("QF_FILE_EXTENSION_TOKEN")] = "FileExtension";

            foreach (string key in hardcodedTextToToken.Keys)
            {
                originalValue = StringUtil.Replace(originalValue, "%(" + key + ")", "%(" + hardcodedTextToToken[key] + ")", StringComparison.InvariantCultureIgnoreCase);
            }
            
            tokenDict[dynamic_count_token] = tokenDict[dynamic_count_token_en] = GetCount();
            if (additionalTokens != null)
            {
                foreach (KeyValuePair<string, string> keyvalue in additionalTokens)
                {
                    // Add throws ArgumentException when a key equals one of the counter names
                    // already added; keys compare case-sensitively here.
                    tokenDict.Add(keyvalue.Key, keyvalue.Value);
                }
            }
            // At each position the tokens are tried in dictionary order and the first form
            // starting exactly there wins; each jump is one short of the match length because the
            // loop's i++ adds the last step.
            for (int i = 0; i < originalValue.Length; i++)
            {
                string currString = originalValue.Substring(i);
                bool processed = false;
                foreach (KeyValuePair<string, string> keyvalue in tokenDict)
                {
                    string currTag = keyvalue.Key;
                    // The escape is tested first, or the first % would be copied and %(name) would
                    // then match at the next position. For tag "Count", "%%(Count)" is 9
                    // characters; Substring(1, 8) emits "%(Count)" and i moves 8 plus 1.
                    if (currString.IndexOf("%%(" + currTag+ ")", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        updatedString += currString.Substring(1, currTag.Length + 3);
                        i+=currTag.Length+3;
                        processed = true;
                        break;
                    }
                    // With Count = "7", "a%(Count)b" yields "a7b": the token spans 8 characters,
                    // so i moves 7 plus 1.
                    if (currString.IndexOf("%(" + currTag + ")", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        updatedString += keyvalue.Value;
                        i += currTag.Length + 2;
                        processed = true;
                        break;
                    }
                    if (currString.IndexOf("$" + currTag + "$", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        updatedString += keyvalue.Value;
                        i += currTag.Length + 1;
                        processed = true;
                        break;
                    }
                }
                if (!processed)
                {
                    updatedString += originalValue[i];
                }
            }

            // The loop needs ")" right after the name, so a width form such as "%(Count, 3)"
            // passes through it unchanged and is handled here.
            regex = new Regex(@"%\(\s*" + dynamic_count_token + @"\s*,\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
            Match m = null;
            if (regex.IsMatch(originalValue))
                m = regex.Match(originalValue);
            if (m == null)
            {
                // The $ form is tried only when no %( width form exists, so when both appear only
                // the %( one is replaced.
                regex = new Regex(@"\$\s*" + dynamic_count_token + @"\s*,\s*(\d+)\s*\$", RegexOptions.IgnoreCase);
                if (regex.IsMatch(originalValue))
                    m = regex.Match(originalValue);
            }

            if (m != null)
            {
                // The width of the first match applies to every occurrence of that form, and
                // PadLeft pads with spaces: counter "7" at width 3 becomes "  7".
                int length = int.Parse(m.Groups[1].ToString());
                // This replaces within the result of the loop above, so other tokens stay
                // substituted when a width token is present.
                updatedString = regex.Replace(updatedString, GetCount().PadLeft(length));
            }

            // The English-name width form is checked separately and, if found, likewise replaced
            // within the result.
            regex = new Regex(@"%\(\s*" + dynamic_count_token_en + @"\s*,\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
            Match m2 = null;
            if (regex.IsMatch(originalValue))
                m2 = regex.Match(originalValue);
            if (m2 == null)
            {
                regex = new Regex(@"\$\s*" + dynamic_count_token_en + @"\s*,\s*(\d+)\s*\$", RegexOptions.IgnoreCase);
                if (regex.IsMatch(originalValue))
                    m2 = regex.Match(originalValue);
            }

            if (m2 != null)
            {
                int length = int.Parse(m2.Groups[1].ToString());
                updatedString = regex.Replace(updatedString, GetCount().PadLeft(length));
            }

            return updatedString;
        }
    }
}
