/*
 * Exceptions that tell the caller an operation needs an answer from the user before it can go on,
 * and that turn themselves into string-keyed dictionaries. The abstract base holds the prompt's
 * key, title and input kind. Each subclass calls the base DictionaryRepresentation and then adds
 * its own entries to the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace Obnevio.WebAccessMobile.Exceptions
{
    /// <summary>
    /// Its constructor is protected, so only the subclasses below choose the RequiredInputType.
    /// </summary>
    internal abstract class UserInputRequiredException : Exception
    {
        protected enum RequiredInputType { YesNoCancel, Text };
        private RequiredInputType m_inputType;
        private const string kInputTypeKey = "type";
        private string m_key;
        private const string kKeyKey = "key";
        private string m_title;
        private const string kTitleKey = "title";

        protected UserInputRequiredException(RequiredInputType type, string key, string title)
        {
            m_inputType = type;
            m_key = key;
            m_title = title;
        }

        /// <summary>
        /// Returns "key", "type" and "title" entries. Overrides add to this dictionary rather than
        /// building a new one, so every subclass result also holds these three entries. The
        /// capacity of 2 is only an initial size, and the dictionary grows to take the third entry.
        /// </summary>
        public virtual Dictionary<string, object> DictionaryRepresentation()
        {
            Dictionary<string, object> result = new Dictionary<string, object>(2);

            result[kKeyKey] = m_key;
            // Stores the RequiredInputType enum value itself, not its name as text.
            result[kInputTypeKey] = m_inputType;
            result[kTitleKey] = m_title;

            return result;
        }
    }

    internal class YesNoCancelInputRequiredException : UserInputRequiredException
    {
        private string m_message;
        private const string kMessageKey = "msg";


        public YesNoCancelInputRequiredException(string key, string title, string msg)
            : base (RequiredInputType.YesNoCancel, key, title)
        {
            m_message = msg;
        }

        public override Dictionary<string, object> DictionaryRepresentation()
        {
            Dictionary<string, object> result = base.DictionaryRepresentation();

            // Uses the same "msg" key as TextInputRequiredException, so both kinds expose their
            // message under one name.
            result[kMessageKey] = m_message;
            return result;
        }
    }


    internal class TextInputRequiredException : UserInputRequiredException
    {
        private string m_message;
        private const string kMessageKey = "msg";
        private string m_defaultValue;
        private const string kDefaultValueKey = "default";

        public TextInputRequiredException(string key, string title, string msg, string defaultValue)
            : base(RequiredInputType.Text, key, title)
        {
            m_message = msg;
            m_defaultValue = defaultValue;
        }

        public override Dictionary<string, object> DictionaryRepresentation()
        {
            Dictionary<string, object> result = base.DictionaryRepresentation();

            result[kMessageKey] = m_message;
            // The default value is stored as given, including null, under "default".
            result[kDefaultValueKey] = m_defaultValue;
            return result;
        }
    }
}
