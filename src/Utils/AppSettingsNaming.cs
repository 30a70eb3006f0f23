/*
 * Builds uppercase setting identifiers of the form prefix, product name, underscore, value name,
 * and rewrites such names when the product name or the prefix changes. Every public method ends by
 * passing its result through CreateIdString. That method forces the text to ASCII and, if it is
 * not a valid identifier, repairs it with Normalize or falls back to "id". Names longer than 72
 * characters are cut to 70 before that final pass.
 */
using System;
using System.Text.RegularExpressions;

using PACE.Common.Logging;

namespace BusinessLayer.Common.Utils
{
    public class AppSettingsNaming
    {
        #region Private Fields

        /// <summary>
        /// A valid id starts with an underscore or an ASCII letter and continues with underscores,
        /// letters, digits or dots.
        /// </summary>
        private static readonly Regex _reId = new Regex(@"^[_a-zA-Z][_a-zA-Z\.\d]*$");
        private static readonly Regex _reFirstLetter = new Regex(@"^[_a-zA-Z]");
        private static readonly Regex _reNextLetter = new Regex(@"[_a-zA-Z\.\d]");

        #endregion

        #region Public Methods

        /// <summary>
        /// Example: prefix "APP_", product "Foo" and value "Path" give "APP_FOO_PATH". A product
        /// such as "My App" gives "APP_MY APP_PATH", which normalization turns into
        /// "APP_MY_APP_PATH".
        /// </summary>
        public static string CreateName(string prefix, string productName, string valueName)
        {
            var name = string.Format("{0}{1}_{2}", prefix, productName, valueName);
            name = name.ToUpper();
            if (name.Length > 72)
            {
                name = name.Substring(0, 70);
            }

            return CreateIdString(name);
        }

        public static string CreateNameFromOldName(string oldName, string newProductName, string oldProductName,
            int prefixLength)
        {
            if (!String.IsNullOrEmpty(oldProductName))
            {
                // The old product name is normalized the same way CreateName stored it, so that it
                // can be found inside oldName.
                oldProductName = CreateIdString(oldProductName.ToUpper());
            }

            // Stays oldName, apart from truncation and normalization, when the first occurrence of
            // the old product name is not exactly at prefixLength.
            var resultName = oldName;

            // Example: "APP_FOO_PATH" with old name "Foo", new name "Bar" and prefixLength 4 gives
            // "APP_BAR_PATH". An empty or null old name inserts the new name after the prefix.
            if (String.IsNullOrEmpty(oldProductName) || oldName.IndexOf(oldProductName) == prefixLength)
            {
                var prefix = oldName.Substring(0, prefixLength);
                // ind points just past the prefix and the old product part. Whatever follows, such
                // as "_PATH", is kept as the postfix.
                var ind = prefix.Length + (oldProductName?.Length ?? 0);
                var postfix = string.Empty;
                if (ind < oldName.Length)
                {
                    postfix = oldName.Substring(ind);
                }

                resultName = prefix + newProductName.ToUpper() + postfix;
            }

            if (resultName.Length > 72)
            {
                resultName = resultName.Substring(0, 70);
            }

            return CreateIdString(resultName);
        }

        /// <summary>
        /// Swaps a leading oldPrefix for newPrefix. The name comes back untouched if it does not
        /// start with the normalized old prefix. An empty or null old prefix only prepends.
        /// </summary>
        public static string ChangeNamePrefix(string name, string newPrefix, string oldPrefix)
        {
            if (!String.IsNullOrEmpty(oldPrefix))
            {
                oldPrefix = CreateIdString(oldPrefix.ToUpper());
                if (!name.StartsWith(oldPrefix))
                {
                    return name;
                }
            }

            // With no old prefix, newPrefix is put in front: "FOO" with "APP_" gives "APP_FOO".
            var resultName = newPrefix.ToUpper() + name.Substring(oldPrefix?.Length ?? 0);

            if (resultName.Length > 72)
            {
                resultName = resultName.Substring(0, 70);
            }

            return CreateIdString(resultName);
        }

        public static string ParseProductName(string productName)
        {
            return CreateIdString(productName.ToUpper());
        }

        #endregion

        #region Private Methods       

        /// <summary>
        /// Encoding.ASCII turns each non-ASCII character into '?', which Normalize then replaces
        /// with '_'. Null passes through unchanged, and text that already matches _reId is returned
        /// as it is.
        /// </summary>
        private static string CreateIdString(string id)
        {
            var newId = id;
            if (newId != null)
            {
                var encoding = System.Text.Encoding.ASCII;
                var bytes = encoding.GetBytes(newId);
                newId = encoding.GetString(bytes);

                if (!_reId.Match(newId).Success)
                {
                    newId = Normalize(newId, "id");
                }
            }

            return newId;
        }

        private static string Normalize(string id, string defaultId)
        {
            // A leading '_' is added when the first character cannot start an id, so "1A" becomes
            // "_1A".
            if (!_reFirstLetter.Match(id).Success)
            {
                id = "_" + id;
            }

            var sb = new System.Text.StringBuilder();
            int badCount = 0;
            foreach (var ch in id.ToCharArray())
            {
                var newch = ch;
                if (!_reNextLetter.Match(ch.ToString()).Success)
                {
                    newch = '_';
                    badCount++;
                }

                sb.Append(newch);
            }

            // Rejects text that is almost all invalid. "??" becomes "_??" with 2 bad characters
            // out of 3, which is over the limit of 1, so defaultId is returned. "A B" has 1 bad
            // character out of 3 and becomes "A_B".
            var maxBadCount = sb.Length - 2;
            if (maxBadCount < 0)
            {
                maxBadCount = 0;
            }

            if (badCount > maxBadCount)
            {
                return defaultId;
            }

            return sb.ToString();
        }       

        #endregion
    }
}
