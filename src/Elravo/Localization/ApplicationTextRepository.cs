/*
 * The application's localized texts, looked up by LID (a dotted text id such as
 * "Elravo.Bootstrap.Starting"). Each LID gets an integer key into a LanguageTextsDictionary; texts
 * files fill it. A texts file is XML: <Texts><Text Lid="...">text</Text>...</Texts>.
 */
using System.Collections.Generic;
using System.Linq;
using ZalreZo.Qml;

namespace Elravo.Localization
{
    public class ApplicationTextRepository
    {
        private readonly Dictionary<string, int> mKeys = new Dictionary<string, int>();
        private readonly LanguageTextsDictionary mTexts = new LanguageTextsDictionary();

        /// <summary>
        /// A later text for the same LID replaces the earlier one.
        /// </summary>
        public void AddText(string aLid, string aText)
        {
            int lKey;
            if (!mKeys.TryGetValue(aLid, out lKey))
            {
                lKey = mKeys.Count;
                mKeys.Add(aLid, lKey);
            }
            mTexts[lKey] = aText;
        }

        public void LoadFromFile(string aFilename)
        {
            QmlDocument lDocument = QmlDocument.CreateFromFile(aFilename, QmlDocument.GetDefaultReaderSettings());
            foreach (QmlElementNode lNode in lDocument.RootNode.SelectNodes("Text"))
            {
                AddText(lNode.Attributes["Lid"], string.Concat(lNode.Nodes.OfType<QmlTextNode>().Select(aText => aText.Text)));
            }
        }

        /// <summary>
        /// The text for the LID, or the LID itself when there is none.
        /// </summary>
        public string LocalizeStringNoFormat(string aLid)
        {
            int lKey;
            return mKeys.TryGetValue(aLid, out lKey) ? mTexts[lKey, aLid] : aLid;
        }

        /// <summary>
        /// As LocalizeStringNoFormat, with the arguments formatted into the text when given.
        /// </summary>
        public string LocalizeString(string aLid, params object[] aArgs)
        {
            string lText = LocalizeStringNoFormat(aLid);
            return aArgs.Length == 0 ? lText : string.Format(lText, aArgs);
        }
    }
}
