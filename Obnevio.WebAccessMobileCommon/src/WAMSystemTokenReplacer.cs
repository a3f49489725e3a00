/*
 * Rewrites text such as repository strings, file names, group and tag watermarks and annotation
 * text by replacing system tokens (user name, date, time and others) with values from the
 * repository's TokenSubstituter. Each public method builds one TokenSubstitutionPattern per token
 * name and registers system tokens on a new substituter for the session. It then picks a context
 * (the root folder, a given entry or document, or none) and the session locale, and applies four
 * regex variants per token in turn. An error in one token is logged and that token is skipped. An
 * error outside the loop is logged, and all methods but the tag-watermark one then return the
 * original input. The annotation and tag-watermark methods hide a literal "%%" behind a
 * placeholder character and restore it as a single "%" at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// Stateless: every call builds its own substituter and pattern list and compiles fresh Regex
    /// objects, so calls share nothing with each other.
    /// </summary>
    public class WAMSystemTokenReplacer
    {
        /// <summary>
        /// Takes the session from the repository; a null repo throws here, outside the try of the
        /// overload it calls.
        /// </summary>
        public static string RemoveSystemTokens(WAMRepository repo, string s)
        {
            return RemoveSystemTokens(repo.Session, s);
        }

        /// <summary>
        /// The tokens are replaced with their substituted values, not deleted. The context comes
        /// from the root folder rather than from any particular entry.
        /// </summary>
        public static string RemoveSystemTokens(Session session, string s)
        {
            try
            {
                string sOut = s;

                // Without this permission we will not be able to substitute the token
                FolderInfo rootFolder = Folder.GetRootFolder(session);

                // List order is replacement order: each pattern runs on the output of the ones
                // before it, so text inserted for an earlier token can be matched by a later
                // pattern.
                string[] toks = { "UserName", "DateTime", "Date", "Time", "%%" };
                List<TokenSubstitutionPattern> tokenSubPatterns = new List<TokenSubstitutionPattern>();
                foreach (string tok in toks)
                {
                    tokenSubPatterns.Add(new TokenSubstitutionPattern(tok));
                }

                TokenSubstituter tokenSubstituter = new TokenSubstituter(session);

                tokenSubstituter.RegisterSystemTokens();

                ITokenSubstitutionContext tokenSubContext = TokenSubstituter.GetDefaultContext(rootFolder);

                SessionLocale sessLocale = session.GetSessionLocale();

                // Each token is tried in four forms: current English, current localized, old
                // English and old localized. Each form is substituted and then applied with a
                // case-insensitive regex over the whole string.
                foreach (TokenSubstitutionPattern p in tokenSubPatterns)
                {
                    try
                    {
                        string repText = tokenSubstituter.SubstituteTokens(p.TokenEN, tokenSubContext, sessLocale);
                        Regex rx = new Regex(p.PatternEN, RegexOptions.IgnoreCase);
                        sOut = rx.Replace(sOut, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenLocalized, tokenSubContext, sessLocale);
                        rx = new Regex(p.PatternLocalized, RegexOptions.IgnoreCase);
                        sOut = rx.Replace(sOut, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldEN, tokenSubContext, sessLocale);
                        rx = new Regex(p.PatternOldEN, RegexOptions.IgnoreCase);
                        sOut = rx.Replace(sOut, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldLocalized, tokenSubContext, sessLocale);
                        rx = new Regex(p.PatternOldLocalized, RegexOptions.IgnoreCase);
                        sOut = rx.Replace(sOut, repText);
                    }
                    catch (Exception e)
                    {
                        // A failing token is logged and skipped; replacements already made by its
                        // earlier forms and by earlier tokens are kept in sOut.
                        AppServerLogger.LogException(e);
                    }
                }
                return sOut;
            }
            catch(Exception ex)
            {
                // Reached when setup fails, for example when getting the root folder or the
                // locale, so none of the tokens are substituted.
                AppServerLogger.LogException(ex);
                // The caller gets the input unchanged, never a partly substituted string, when
                // setup fails.
                return s;
            }
        }

        /// <summary>
        /// Same loop as RemoveSystemTokens, but the given entry is the context, and the list adds
        /// GCount, ParentName and ParentId.
        /// </summary>
        public static string ReplaceTokensInFileName(
            Session session,
            EntryInfo entry,
            string fileName)
        {
            try
            {
                string str = fileName;
                string[] toks = new string[] { "UserName", "DateTime", "Date", "Time", "%%", "GCount", "ParentName", "ParentId" };
                List<TokenSubstitutionPattern> tokenSubPatterns = toks.Select((tok) => new TokenSubstitutionPattern(tok)).ToList();

                TokenSubstituter tokenSubstituter = new TokenSubstituter(session);

                tokenSubstituter.RegisterSystemTokens();
                ITokenSubstitutionContext subContext = TokenSubstituter.GetDefaultContext(entry);

                SessionLocale locale = session.GetSessionLocale();

                // Like the other methods, one bad pattern does not stop the rest; str carries the
                // replacements made so far.
                foreach (TokenSubstitutionPattern p in tokenSubPatterns)
                {
                    try
                    {
                        string repText = tokenSubstituter.SubstituteTokens(p.TokenEN, subContext, locale);
                        Regex rx = new Regex(p.PatternEN, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenLocalized, subContext, locale);
                        rx = new Regex(p.PatternLocalized, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldEN, subContext, locale);
                        rx = new Regex(p.PatternOldEN, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldLocalized, subContext, locale);
                        rx = new Regex(p.PatternOldLocalized, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);
                    }
                    catch (Exception ex1)
                    {
                        AppServerLogger.LogException(ex1);
                    }
                }

                return str;
            }
            catch (Exception ex2)
            {
                AppServerLogger.LogException(ex2);
                // On a setup failure the unmodified fileName is returned rather than a partly
                // substituted one.
                return fileName;
            }
        }

        /// <summary>
        /// Uses the entry with id 1 as context when it can be read; otherwise it substitutes with
        /// no context at all.
        /// </summary>
        public static string ReplaceTokensInGroupWatermark(Session sess, string origText)
        {
            try
            {
                // Null or empty text is returned at once, before any session call is made.
                if (string.IsNullOrEmpty(origText))
                    return origText;

                // Copy the original text.
                string sb = string.Copy(origText);

                // List of system tokens and their coresponding Regex patterns.
                string[] toks = { "UserName", "DateTime", "Date", "Time", "%%" };
                List<TokenSubstitutionPattern> tokenSubPatterns = new List<TokenSubstitutionPattern>();
                foreach (string tok in toks)
                {
                    tokenSubPatterns.Add(new TokenSubstitutionPattern(tok));
                }

                TokenSubstituter tokenSub = new TokenSubstituter(sess);
                tokenSub.RegisterSystemTokens();
                SessionLocale locale = sess.GetSessionLocale();

                // Replace tags inside watermark text with their equivalent value.
                ITokenSubstitutionContext tokenSubContext = null;
                try
                {
                    // If this lookup throws, tokenSubContext stays null and the loop below still
                    // runs with a null context. Any exception that SubstituteTokens raises for
                    // that is caught per token.
                    tokenSubContext = TokenSubstituter.GetDefaultContext(Entry.GetEntryInfo(1, sess));
                }
                catch (Exception)
                {
                    // If we cannot get root folder info (e.g., user does not have list permission
                    // on root folder), continue without a context.
                }

                foreach (TokenSubstitutionPattern p in tokenSubPatterns)
                {
                    try
                    {
                        string repText = tokenSub.SubstituteTokens(p.TokenEN, tokenSubContext, locale);
                        Regex rx = new Regex(p.PatternEN, RegexOptions.IgnoreCase);
                        sb = rx.Replace(sb, repText);

                        repText = tokenSub.SubstituteTokens(p.TokenLocalized, tokenSubContext, locale);
                        rx = new Regex(p.PatternLocalized, RegexOptions.IgnoreCase);
                        sb = rx.Replace(sb, repText);

                        repText = tokenSub.SubstituteTokens(p.TokenOldEN, tokenSubContext, locale);
                        rx = new Regex(p.PatternOldEN, RegexOptions.IgnoreCase);
                        sb = rx.Replace(sb, repText);

                        repText = tokenSub.SubstituteTokens(p.TokenOldLocalized, tokenSubContext, locale);
                        rx = new Regex(p.PatternOldLocalized, RegexOptions.IgnoreCase);
                        sb = rx.Replace(sb, repText);
                    }
                    catch (Exception ex1)
                    {
                        AppServerLogger.LogException(ex1);
                    }
                }

                return sb;
            }
            catch (Exception ex2)
            {
                AppServerLogger.LogException(ex2);
                // Only errors outside the per-token try reach here, such as failing to build the
                // substituter or read the locale.
                return origText;
            }
        }

        /// <summary>
        /// Works from the entry's own session and context, and adds entry-identity tokens such as
        /// Id, UUID, Name and the parent ones to the user and date tokens.
        /// </summary>
        public static string ReplaceTokensInAnnotationText(EntryInfo entry, string text)
        {
            try
            {
                Session sess = entry.Session;
                // A null text throws on the Replace below, inside the try; the catch then returns
                // text, which is null.
                string str = text;
                // Escape any system tokens
                str = str.Replace("%%", "\u0380");

                // "%%" is not in this list. It was swapped for the placeholder above, so after
                // unescaping a typed "%%" ends up as one "%". For example, "50%% off" becomes
                // placeholder text and then "50% off".
                string[] toks = new string[] { "Date", "DateTime", "Id", "GCount", "UUID", "Name", "ParentId", "ParentUUID",
                    "ParentName", "Time", "Username", "UserSid" };
                List<TokenSubstitutionPattern> tokenSubPatterns = toks.Select((tok) => new TokenSubstitutionPattern(tok)).ToList();

                TokenSubstituter tokenSubstituter = new TokenSubstituter(sess);
                tokenSubstituter.RegisterSystemTokens();
                ITokenSubstitutionContext subContext = TokenSubstituter.GetDefaultContext(entry);

                SessionLocale locale = sess.GetSessionLocale();

                foreach (TokenSubstitutionPattern p in tokenSubPatterns)
                {
                    try
                    {
                        string repText = tokenSubstituter.SubstituteTokens(p.TokenEN, subContext, locale);
                        Regex rx = new Regex(p.PatternEN, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenLocalized, subContext, locale);
                        rx = new Regex(p.PatternLocalized, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldEN, subContext, locale);
                        rx = new Regex(p.PatternOldEN, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldLocalized, subContext, locale);
                        rx = new Regex(p.PatternOldLocalized, RegexOptions.IgnoreCase);
                        str = rx.Replace(str, repText);
                    }
                    catch (Exception ex1)
                    {
                        AppServerLogger.LogException(ex1);
                    }
                }

                // Unescape any system tokens.
                str = str.Replace("\u0380", "%");

                // The placeholder has already been turned back into "%", so no placeholder
                // character is left in the result.
                return str;
            }
            catch (Exception ex2)
            {
                AppServerLogger.LogException(ex2);
                // Returns the input as given; any "%%" in it is still doubled, because the escape
                // only changed the local copy.
                return text;
            }
        }

        /// <summary>
        /// Works in two stages: field tokens through WAMTokenReplacer on the repository, then
        /// system tokens with the document as context. Because "%%" is swapped for a placeholder
        /// before both stages, neither replacer sees it, and it comes back as "%".
        /// </summary>
        public static string ReplaceTokensInTagWatermarkByDocument(WAMRepository repo, DocumentInfo docInfo, string inString)
        {
            // string.Copy throws on a null inString, and this line is outside any try, so a null
            // input propagates to the caller.
            string s = string.Copy(inString);

            // Escape any system tokens
            s = s.Replace("%%", "\u0380");

            // Replace tags inside watermark text with their equivalent value.
            try
            {
                // First, replace field tokens
                WAMTokenReplacer tokenReplacer = new WAMTokenReplacer(repo);
                // Field tokens go first, so any text they insert is scanned afterwards by the
                // system-token patterns below.
                s = tokenReplacer.ReplaceTokens(s);

                // Then, replace system tokens
                string[] toks = { "UserName", "DateTime", "Date", "Time", "GCount", "ParentName", "ParentId", "Name", "Id" };
                List<TokenSubstitutionPattern> tokenSubPatterns = new List<TokenSubstitutionPattern>();
                foreach (string tok in toks)
                {
                    tokenSubPatterns.Add(new TokenSubstitutionPattern(tok));
                }

                TokenSubstituter tokenSubstituter = new TokenSubstituter(docInfo.Session);
                tokenSubstituter.RegisterSystemTokens();
                // The document is both the context here and, through its Session, the source of
                // the substituter and the locale.
                ITokenSubstitutionContext subContext = TokenSubstituter.GetDefaultContext(docInfo);

                SessionLocale locale = docInfo.Session.GetSessionLocale();

                foreach (TokenSubstitutionPattern p in tokenSubPatterns)
                {
                    try
                    {
                        string repText = tokenSubstituter.SubstituteTokens(p.TokenEN, subContext, locale);
                        Regex rx = new Regex(p.PatternEN, RegexOptions.IgnoreCase);
                        s = rx.Replace(s, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenLocalized, subContext, locale);
                        rx = new Regex(p.PatternLocalized, RegexOptions.IgnoreCase);
                        s = rx.Replace(s, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldEN, subContext, locale);
                        rx = new Regex(p.PatternOldEN, RegexOptions.IgnoreCase);
                        s = rx.Replace(s, repText);

                        repText = tokenSubstituter.SubstituteTokens(p.TokenOldLocalized, subContext, locale);
                        rx = new Regex(p.PatternOldLocalized, RegexOptions.IgnoreCase);
                        s = rx.Replace(s, repText);
                    }
                    catch (Exception ex1)
                    {
                        AppServerLogger.LogException(ex1);
                    }
                }
            }
            catch (Exception ex2)
            {
                // Unlike the other methods, this one does not fall back to the input: after an
                // error the partly substituted string is still unescaped and returned.
                AppServerLogger.LogException(ex2);
            }

            // Unescape any system tokens.
            s = s.Replace("\u0380", "%");

            return s;
        }
    }
}
