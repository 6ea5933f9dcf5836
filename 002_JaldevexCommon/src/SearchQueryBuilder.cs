/*
 * Turns search criteria into a CAML Where clause for a list. Each entry pairs a list of field
 * names with search text. The text is trimmed, the names are resolved against the list's fields,
 * and SearchQueryOperand builds one operand per non-empty entry; these operands are then joined
 * with And. Each field's operator comes from its type. Entries with several fields split the text
 * into words, which are then matched across those fields.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Text.RegularExpressions;

namespace Jaldevex.Common
{
    public class SearchQueryBuilder
    {
        /// <summary>
        /// Keys are List instances compared by reference, so two entries with equal name lists stay
        /// separate criteria.
        /// </summary>
        private Dictionary<List<String>, String> searchCriteria;
        private SPList list;

        /// <summary>
        /// Both arguments are required; a null for either throws ArgumentNullException.
        /// </summary>
        public SearchQueryBuilder(Dictionary<List<String>, String> criteries, SPList list)
        {
            if (criteries == null)
            {
                throw new ArgumentNullException("criteries");
            }
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            this.searchCriteria = criteries;
            this.list = list;
        }

        /// <summary>
        /// Wraps the Where content as &lt;Query&gt;&lt;Where&gt;…&lt;/Where&gt;&lt;/Query&gt;, or
        /// returns it unchanged when it is null or empty.
        /// </summary>
        public string BuildQuery()
        {
            string strQuery = BuildQueryWhereContent();
            if (!String.IsNullOrEmpty(strQuery))
            {
                strQuery = String.Format("<Query><Where>{0}</Where></Query>", strQuery);
            }
            return strQuery;
        }

        public string BuildQueryWhereContent()
        {
            List<string> sqList = new List<string>();
            foreach (KeyValuePair<List<String>, String> kv in this.searchCriteria)
            {
                List<string> fieldNames = kv.Key;
                // Spaces, commas and semicolons are trimmed only from the ends; an entry that is
                // left empty adds no operand.
                string searchValue = kv.Value.Trim(SearchQueryOperand.SeparateWordsSymbols);
                if (!string.IsNullOrEmpty(searchValue))
                {
                    List<SPField> fields = new List<SPField>();
                    for (int i = 0; i < fieldNames.Count; i++)
                    {
                        string fieldName = fieldNames[i];
                        SPField field = Utility.GetFieldByName(this.list.Fields, fieldName);
                        fields.Add(field);
                    }
                    string operand = SearchQueryOperand.GetSearchQueryOperand(fields, searchValue);
                    sqList.Add(operand);
                }
            }
            return QueryBuilder.UnionOperands(sqList, "And");
        }

        public static bool IsFieldSupportSearch(SPField field)
        {
            return SearchQueryOperand.IsFieldSupportSearch(field);
        }

        private class SearchQueryOperand
        {
            public static readonly char[] SeparateWordsSymbols = new char[] { ' ', ',', ';' };
            /// <summary>
            /// Orders longer strings first; strings of equal length compare as 0.
            /// </summary>
            private static int CompareStringLength(string s1, string s2)
            {
                int result = 0;
                if (s1.Length != s2.Length)
                {
                    result = (s1.Length < s2.Length) ? 1 : -1;
                }
                return result;
            }
            /// <summary>
            /// LinkTitle and LinkTitleNoMenu are replaced by the list's Title field, so Title's
            /// type decides the operator. Other fields, or a missing parent list or Title field,
            /// are returned unchanged.
            /// </summary>
            private static SPField FixSearchField(SPField field)
            {
                var fieldOut = field;
                if (field.InternalName == "LinkTitle" || field.InternalName == "LinkTitleNoMenu")
                {
                    var listParent = field.ParentList;

                    if (listParent != null)
                    {
                        var fieldTitle = Utility.GetFieldByInternalName(listParent.Fields, "Title");
                        if (fieldTitle != null)
                            fieldOut = fieldTitle;
                    }
                }
                return fieldOut;
            }
            /// <summary>
            /// Returns count characters, most significant bit first, and ignores bits at or above
            /// count. For n = 1 and count = 2 the result is "01".
            /// </summary>
            private static char[] GetIntBinaryString(int n, int count)
            {
                char[] b = new char[count];
                int pos = count - 1;
                for (var i = 0; i < count; i++)
                {
                    if ((n & (1 << i)) != 0)
                    {
                        b[pos] = '1';
                    }
                    else
                    {
                        b[pos] = '0';
                    }
                    --pos;
                }
                return b;
            }
            private static string GetSearchArithmeticOperator(SPField field)
            {
                return GetSearchArithmeticOperator(field, true);
            }
            /// <summary>
            /// Integer, Counter and Choice use Eq, Text and Note use Contains, and a Number not
            /// shown as a percentage uses Eq. Currency and every other type give an empty operator,
            /// which throws ArgumentException unless bThrowException is false.
            /// </summary>
            private static string GetSearchArithmeticOperator(SPField field, bool bThrowException)
            {
                string op = "";
                switch (FixSearchField(field).Type)
                {
                    case SPFieldType.Integer:
                    case SPFieldType.Counter:
                    case SPFieldType.Choice:
                        op = "Eq";
                        break;
                    case SPFieldType.Note:
                    case SPFieldType.Text:
                        op = "Contains";
                        break;
                    case SPFieldType.Number:
                        SPFieldNumber numField = field as SPFieldNumber;
                        if ((numField != null) && (!numField.ShowAsPercentage))
                        {
                            op = "Eq";
                        }
                        break;
                    case SPFieldType.Currency:
                        op = "";
                        break;
                }
                if (string.IsNullOrEmpty(op) && bThrowException)
                {
                    throw new ArgumentException(string.Format("Search is not supported for '{0}' field", field.Title));
                }
                return op;
            }
            /// <summary>
            /// A single field gets the whole search text with its operator. With several fields the
            /// text is split into words, and a single word is tried in each field with the results
            /// joined by Or. More than one word is handled only for exactly two fields; any other
            /// field count returns "".
            /// </summary>
            public static string GetSearchQueryOperand(List<SPField> fields, string searchValue)
            {
                string qSearchOperand = "";
                int cFields = fields.Count;
                if (cFields <= 0)
                {
                    return qSearchOperand;
                }
                if (cFields == 1)
                {
                    SPField field = fields[0];
                    return QueryBuilder.BuildQueryOperand(field, searchValue, GetSearchArithmeticOperator(field));
                }
                string[] words = SearchQueryOperand.GetSearchWords(searchValue);
                if (words.Length <= 0)
                {
                    return qSearchOperand;
                }
                List<string> sqList;
                if (1 == words.Length)
                {
                    sqList = new List<string>();
                    foreach (SPField field in fields)
                    {
                        string operand = QueryBuilder.BuildQueryOperand(field, searchValue, GetSearchArithmeticOperator(field));
                        sqList.Add(operand);
                    }
                    return QueryBuilder.UnionOperands(sqList, "Or");
                }
                if (cFields != 2)
                {
                    return qSearchOperand;
                }
                // The bits of each i pick which of the two fields each word is matched in. The
                // operands for one i are joined with And, and the results for all i are joined
                // with Or. For words "ab" and "cd", i runs from 0 to 3: "00" puts both words in
                // the first field, "01" puts "ab" in the first and "cd" in the second, and so on.
                int wordCount = words.Length;
                int bitMaxValue = wordCount * wordCount;
                List<string> sqOperandsList = new List<string>();
                for (int i = 0; i < bitMaxValue; i++)
                {
                    char[] bits = GetIntBinaryString(i, wordCount);
                    List<string> sqOperands = new List<string>();
                    for (int j = 0; j < wordCount; j++)
                    {
                        int bit = int.Parse(bits[j].ToString());
                        SPField field = fields[bit];
                        string operand = QueryBuilder.BuildQueryOperand(field, words[j], GetSearchArithmeticOperator(field));
                        sqOperands.Add(operand);
                    }
                    qSearchOperand = QueryBuilder.UnionOperands(sqOperands, "And");
                    sqOperandsList.Add(qSearchOperand);
                }
                qSearchOperand = QueryBuilder.UnionOperands(sqOperandsList, "Or");
                return qSearchOperand;

            }
            private static string[] GetSearchWords(string searchValue)
            {
                string[] words = null;
                // Runs of spaces are collapsed, and the empty words between adjacent separators,
                // such as a comma and a space, are dropped.
                searchValue = Regex.Replace(searchValue, "( )+", " ");
                string[] searchWords = searchValue.Split(SeparateWordsSymbols, StringSplitOptions.RemoveEmptyEntries);
                // When there are more than three words, only the three longest are kept.
                if (searchWords.Length > MaximumSearchWords)
                {
                    //sort the words from the longest to shortest
                    System.Array.Sort(searchWords, CompareStringLength);
                    words = new string[MaximumSearchWords];
                    for (int i = 0; i < MaximumSearchWords; i++)
                    {
                        words[i] = searchWords[i];
                    }
                    return words;
                }
                return searchWords;
            }
            /// <summary>
            /// A field supports search exactly when GetSearchArithmeticOperator, called without
            /// throwing, returns a non-empty operator.
            /// </summary>
            public static bool IsFieldSupportSearch(SPField field)
            {
                return !String.IsNullOrEmpty(GetSearchArithmeticOperator(field, false));
            }
            private const int MaximumSearchWords = 3;
        }
    }
}
