/*
 * Builds CAML text for SPQuery objects. BuildQueryOperand and its overloads turn a field and a
 * value into one comparison element. UnionOperands nests several elements into balanced And or Or
 * pairs, and AppendQueryOperandToQuery merges a new element into the Where part of an existing
 * query. AppendQueryOrder and BuildViewFieldsPart produce OrderBy and ViewFields text.
 * BuildDocumentQuery uses these for document libraries, choosing a view scope and a folder-only
 * filter from the view mode, and values are XML-escaped with SecurityElement.Escape before going
 * into the markup.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    public class QueryBuilder
    {
        /// <summary>
        /// Member names double as CAML element names: some methods format the enum value directly,
        /// others use it as an index into ArithmeticOperatorStrings.
        /// </summary>
        public enum ArithmeticOperator
        {
            And,
            BeginsWith,
            Contains,
            DateRangesOverlap,
            Eq,
            Geq,
            Gt,
            IsNotNull,
            IsNull,
            Leq,
            Lt,
            Membership,
            Neq,
            Or
        }

        /// <summary>
        /// Indexed by the enum's integer value, so the entries must stay in the same order as
        /// ArithmeticOperator; And is index 0 and Or is index 13.
        /// </summary>
        public static readonly string[] ArithmeticOperatorStrings = {
            "And",
            "BeginsWith",
            "Contains",
            "DateRangesOverlap",
            "Eq",
            "Geq",
            "Gt",
            "IsNotNull",
            "IsNull",
            "Leq",
            "Lt",
            "Membership",
            "Neq",
            "Or"
        };

        public static readonly char[] SeparateWordsSymbols = { ' ', ',', ';' };

        /// <summary>
        /// Добавление в запрос новой части запроса операнда
        /// если части работают с одним и тем же тегом запроса - соединить часть запроса
        /// </summary>
        /// <param name="query"></param>
        /// <param name="operand">Часть запроса,которую надо добавить</param>
        public static void AppendQueryOperandToQuery(SPQuery query, string operand, ArithmeticOperator arithmeticOperator)
        {
            const string whereFormat = @"<Where>";
            const string whereFormatEnd = @"</Where>";
            
            // The existing query is split, ignoring case, into the text before <Where>, the Where
            // body and the text after </Where>. A query without <Where> keeps all its text as the
            // after part, so the new Where is placed in front of it, for example ahead of an
            // existing OrderBy.
            string sQuery = query.Query;
            string before = string.Empty; 
            string after = string.Empty; 
            string newWhere = string.Empty;

            if (!string.IsNullOrEmpty(sQuery))
            {
                int whereFormatPos = sQuery.IndexOf(whereFormat, StringComparison.InvariantCultureIgnoreCase);
                // This position points just past </Where>, so the body length below subtracts the
                // tag length again.
                int whereFormatEndPos = sQuery.IndexOf(whereFormatEnd, StringComparison.InvariantCultureIgnoreCase) + whereFormatEnd.Length;

                if (whereFormatPos != -1 && whereFormatEndPos != -1)
                {
                    before = sQuery.Substring(0, whereFormatPos);
                    after = sQuery.Substring(whereFormatEndPos);
                    newWhere = sQuery.Substring(whereFormatPos + whereFormat.Length, whereFormatEndPos - whereFormatEnd.Length - (whereFormatPos + whereFormat.Length));
                }
                else if (whereFormatPos == -1)
                {
                    after = sQuery;
                }
            }

            // An empty or whitespace-only body is replaced by the operand alone; otherwise both
            // are wrapped in the operator tag. Example: body <Eq>A</Eq>, operand <Eq>B</Eq> and
            // And give <Where><And><Eq>A</Eq><Eq>B</Eq></And></Where>.
            newWhere = newWhere.Trim();
            if (string.IsNullOrEmpty(newWhere))
            {
                newWhere = operand;
            }
            else
            {
                string operatorTag = ArithmeticOperatorStrings[(int)arithmeticOperator];
                newWhere = UnionOperands(operatorTag, newWhere, operand);
            }
            query.Query = before + whereFormat + newWhere + whereFormatEnd + after;
        }

        /// <summary>
        /// Добавление сортировки 
        /// </summary>
        /// <param name="query"></param>
        /// <param name="field"></param>
        /// <param name="ascending"></param>
        public static void AppendQueryOrder(SPQuery query,SPField field, bool ascending)
        {
            // The OrderBy is appended at the very end of the query text, with Ascending written as
            // TRUE or FALSE; a null field changes nothing, and calling this twice gives two
            // OrderBy elements.
            if (field != null)
            {
                string queryStr = query.Query;
                queryStr = queryStr + string.Format("<OrderBy><FieldRef Name='{0}' Ascending='{1}' /></OrderBy>", field.InternalName, ascending.ToString().ToUpperInvariant());
                query.Query = queryStr;
            }
        }

        /// <summary>
        /// Создание запроса для документооборота для списка
        /// </summary>
        /// <param name="list"></param>
        /// <param name="viewMode"></param>
        /// <returns></returns>
        public static SPQuery BuildDocumentQuery(SPList list, SPFolder parentFolder, LookupDocumentViewMode viewMode)
        {
            // Only document libraries get a scope, a folder filter or a folder; for any other list
            // the query comes back empty with the default scope.
            SPQuery query = new SPQuery();
            SPViewScope scope = SPViewScope.Default;
            if (list.BaseType == SPBaseType.DocumentLibrary)
            {      
                // Each folder mode shares its scope with an items mode (Default and RecursiveAll);
                // the difference comes only from the content type filter added below.
                switch (viewMode)
                {                        
                    // Элементы и папки
                    case LookupDocumentViewMode.ItemsAndFolders:     
                        scope = SPViewScope.Default;                   
                        break;
                        
                    // Элементы и папки рекурсивно
                    case LookupDocumentViewMode.ItemsAndFoldersRecursively:                                                
                        scope = SPViewScope.RecursiveAll;
                        break;

                    // Только элементы
                    case LookupDocumentViewMode.ItemsOnly:              
                        scope = SPViewScope.FilesOnly;
                        break;

                    // Только элементы
                    case LookupDocumentViewMode.ItemsOnlyRecursively:                                           
                        scope = SPViewScope.Recursive;
                        break;

                    // Только папки
                    case LookupDocumentViewMode.FoldersOnly:                        
                        scope = SPViewScope.Default;
                        break;

                    // Только папки
                    case LookupDocumentViewMode.FoldersOnlyRecursively:                        
                        scope = SPViewScope.RecursiveAll;
                        break;
                                        
                    default:
                        break;
                }

                // Если режим - папки только,то отфильтровать документы
                if (viewMode == LookupDocumentViewMode.FoldersOnly ||
                    viewMode == LookupDocumentViewMode.FoldersOnlyRecursively)
                {
                    // If the list has no content type field, no filter is added and files are
                    // returned as well.
                    SPField fieldContentType = Utility.GetFieldById(list.Fields, FieldUtility.FieldID_contentType);
                    if (fieldContentType != null)
                    {
                        string operand = BuildQueryOperand(fieldContentType, "Folder", ArithmeticOperator.Eq);
                        QueryBuilder.AppendQueryOperandToQuery(query, operand, ArithmeticOperator.And);
                    }
                }

                // The folder limits results to that folder's contents and is set only for document
                // libraries.
                if (parentFolder != null)
                {
                    query.Folder = parentFolder;
                }
            }

            // The default scope leaves ViewAttributes untouched; other scopes are written by enum
            // name, for example Scope="RecursiveAll".
            if (scope != SPViewScope.Default)
            {
                query.ViewAttributes = string.Format("Scope=\"{0}\"", scope);
            }

            return query;           
        }

        private const int MaximumSearchWords = 3;
        /// <summary>
        /// Placeholder 0 is the operator element, 1 the field's internal name, 2 the value type and
        /// 3 the value text.
        /// </summary>
        private const string QueryElementFormat = @"<{0}><FieldRef Name='{1}'/><Value Type='{2}'>{3}</Value></{0}>";

        /// <summary>
        /// Compares by lookup item ID rather than display text, because LookupId='TRUE' makes the
        /// Value the numeric ID. Example: ID 7 with Eq gives &lt;Eq&gt;&lt;FieldRef Name='X'
        /// LookupId='TRUE'/&gt;&lt;Value Type='Lookup'&gt;7&lt;/Value&gt;&lt;/Eq&gt;.
        /// </summary>
        private static string BuildLookupQueryOperand(SPField fieldLookup, int idVal, ArithmeticOperator arithmeticOperator)
        {
            return string.Format(@"
<{0}>
    <FieldRef Name='{1}' LookupId='TRUE'/>
    <Value Type='Lookup'>{2}</Value>
</{0}>", arithmeticOperator, fieldLookup.InternalName, idVal);
        }

        /// <summary>
        /// Создание части запроса на равенство,неравенство,содержит часть и пр. для некоторого поля
        /// и равно некоторому заданному значению
        /// </summary>
        /// <param name="field">Поля</param>
        /// <param name="fieldValue">Значение поля</param>
        /// <returns>Часть запроса</returns>
        public static string BuildQueryOperand(SPField field, String fieldValue, ArithmeticOperator arithmeticOperator)
        {
            // A null field gives an empty string. An empty value produces an element only for Eq,
            // with an empty Value, and an empty string for every other operator; the params
            // UnionOperands overload drops such empty strings.
            string res = string.Empty;
            string operatorTag = ArithmeticOperatorStrings[(int)arithmeticOperator];

            // Если поля или значения полей не существуют
            if (field == null)
            {
                return res;
            }

            // Если синхронизованное значение пустое
            if (string.IsNullOrEmpty(fieldValue))
            {
                if (arithmeticOperator == ArithmeticOperator.Eq)
                {
                    res = string.Format(
                        QueryElementFormat,
                        operatorTag,
                        field.InternalName,
                        field.Type.ToString(),
                        "");
                }
            }
            else
            {
                // The value is escaped, so "A&B" becomes "A&amp;B"; the Type attribute is the
                // SPFieldType name, such as Text or Number.
                res = string.Format(
                    QueryElementFormat,
                    operatorTag,
                    field.InternalName,
                    field.Type.ToString(),
                    SecurityElement.Escape(fieldValue));
            }
    
    
            return res;
        }

        /// <summary>
        /// Takes the operator element name as free text. Unlike the enum overload, it returns an
        /// empty string for an empty value, Eq included.
        /// </summary>
        public static string BuildQueryOperand(SPField field, String fieldValue, string arithmeticOperator)
        {
            string res = string.Empty;
            // Если поля или значения полей не существуют
            if (field != null && !string.IsNullOrEmpty(fieldValue))
            {
                res = string.Format(
                    QueryElementFormat,
                    arithmeticOperator,
                    field.InternalName,
                    field.Type.ToString(),
                    SecurityElement.Escape(fieldValue));
            }
            return res;
        }

        /// <summary>
        /// Создание запроса операнды для поля для запроса на равенство или на содержит значения
        /// </summary>
        /// <param name="field">Поле по которому будет происходить отбор</param>
        /// <param name="fieldValue">Значение поля</param>
        public static string BuildQueryOperand(SPField field, object fieldValue, ArithmeticOperator arithmeticOperator, bool bUnionWhenMultiple)
        {
            // Chooses the element by the runtime type of the value. Lookup collections and
            // multi-choice values give one operand per entry, joined with Or when
            // bUnionWhenMultiple is true and with And otherwise; a single lookup gives one
            // operand. Lookup fields compare by LookupId and other fields by display value.
            // Booleans become "1" or "0", other values use ToString, and null, empty strings and
            // empty collections become IsNull or IsNotNull tests.
            string res = string.Empty;
            // Если поля или значения полей не существуют
            if (field != null)
            {
                bool bUseStandard = false;

                if (fieldValue != null)
                {
                    SPFieldLookup fieldLookup = field as SPFieldLookup;
                    // Ссылочное поле         
                    if (fieldValue is SPFieldLookupValueCollection)
                    {
                        SPFieldLookupValueCollection values = fieldValue as SPFieldLookupValueCollection;
                        if (values != null && 0 < values.Count)
                        {
                            List<string> list = new List<string>();
                            for (int iVal = 0; iVal < values.Count; iVal++)
                            {
                                SPFieldLookupValue value = values[iVal];
                                string sOper = fieldLookup == null ? BuildQueryOperand(field, value.LookupValue, arithmeticOperator) : BuildLookupQueryOperand(fieldLookup, value.LookupId, arithmeticOperator);
                                list.Add(sOper);
                            }
                            res = UnionOperands(list, (bUnionWhenMultiple) ? "Or" : "And");
                        }
                        else
                        {
                            // An empty collection is treated like a null value and falls into the
                            // IsNull or IsNotNull branch below.
                            fieldValue = null;
                            bUseStandard = true;
                        }
                    }

                    else if (fieldValue is SPFieldLookupValue)
                    {
                        SPFieldLookupValue value = fieldValue as SPFieldLookupValue;
                        if (value != null)
                        {
                            res = fieldLookup == null ? BuildQueryOperand(field, value.LookupValue, arithmeticOperator) : BuildLookupQueryOperand(fieldLookup, value.LookupId, arithmeticOperator);
                        }
                        else
                        {
                            bUseStandard = true;
                        }
                    }

                    else if (fieldValue is SPFieldMultiChoiceValue)
                    {
                        SPFieldMultiChoiceValue values = fieldValue as SPFieldMultiChoiceValue;
                        if (values != null && 0 < values.Count)
                        {
                            List<string> list = new List<string>();
                            for (int i = 0; i < values.Count; i++)
                            {
                                string value = values[i];

                                string sOper = BuildQueryOperand(field, value, arithmeticOperator);
                                list.Add(sOper);
                            }
                            res = UnionOperands(list, (bUnionWhenMultiple) ? "Or" : "And");
                        }
                        else
                        {
                            fieldValue = null;
                            bUseStandard = true;
                        }
                    }
                    else if (fieldValue is bool)
                    {
                        fieldValue = ((bool)fieldValue)?"1":"0";
                        bUseStandard = true;
                    }
                    else
                    {
                        bUseStandard = true;
                    }
                }

                // Only Eq and IsNull map to IsNull; every other operator, for instance Neq or Gt,
                // becomes IsNotNull. Example: Eq with null on Status gives <IsNull><FieldRef
                // Name='Status'/></IsNull>.
                if (fieldValue == null || (fieldValue is string && string.IsNullOrEmpty((string)fieldValue)))
                {
                    switch (arithmeticOperator)
                    {
                        case ArithmeticOperator.Eq:
                        case ArithmeticOperator.IsNull:
                            arithmeticOperator = ArithmeticOperator.IsNull;
                            break;

                        default:
                            arithmeticOperator = ArithmeticOperator.IsNotNull;
                            break;
                    }
                    res = string.Format(@"
<{0}>
    <FieldRef Name='{1}'/>
</{0}>", arithmeticOperator, field.InternalName);
                }
                else if (bUseStandard)
                {
                    // bUseStandard stays false after a lookup or multi-choice value is handled, so
                    // res keeps the text built above. Fields of Invalid type are queried as Text,
                    // and the enum name is formatted directly because it matches the CAML element
                    // name.
                    string fieldType = field.Type == SPFieldType.Invalid ? "Text" : field.Type.ToString();
                    res = string.Format(
                        QueryElementFormat,
                        arithmeticOperator,
                        field.InternalName,
                        fieldType,
                        SecurityElement.Escape(fieldValue.ToString()));
                }
            }
            return res;
        }

        public static string BuildQueryOperandCurrentUser(SPField field, ArithmeticOperator arithmeticOperator)
        {
            // Compares the field with the current user's ID: the Value holds a UserID element,
            // which CAML replaces with that ID at query time, under Type Integer. A null field
            // gives an empty string.
            string res = string.Empty;
            // Если поля или значения полей не существуют
            if (field != null)
            {
                string operatorTag = ArithmeticOperatorStrings[(int)arithmeticOperator];

                res = string.Format(
                    QueryElementFormat,
                    operatorTag,
                    field.InternalName,
                    "Integer",
                    "<UserID Type=\"Integer\"/>");
            }
            return res;
        }

    

        /// <summary>
        /// Создание части ViewFields
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static string BuildViewFieldsPart(params SPField[] fields)
        {
            // Null fields are dropped, and the remaining internal names go to the string overload.
            List<string> list = new List<string>();

            for (int iField = 0;iField < fields.Length;iField++)
            {
                SPField field = fields[iField];
                if (field != null)
                {
                    list.Add(field.InternalName);
                }
            }

            return BuildViewFieldsPart(list.ToArray());
        }

        /// <summary>
        /// Создание части ViewFields
        /// </summary>
        /// <param name="fieldInternalNames"></param>
        /// <returns></returns>
        public static string BuildViewFieldsPart(params string[] fieldInternalNames)
        {
            // Emits one FieldRef per non-empty name, joined without separators; no names give an
            // empty string.
            string res = string.Empty;
            if (0 < fieldInternalNames.Length)
            {
                const string format = "<FieldRef Name='{0}'/>";
                for (int iField = 0; iField < fieldInternalNames.Length; iField++)
                {
                    string fieldInternalName = fieldInternalNames[iField];
                    if (!string.IsNullOrEmpty(fieldInternalName))
                    {
                        res += string.Format(format, fieldInternalName);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Объедение операндов
        /// </summary>
        /// <param name="operandTag"></param>
        /// <param name="operands"></param>
        /// <returns></returns>
        public static string UnionOperands(
            string operandTag, 
            params string[] operands)
        {   
            // Returns empty for a null array. Empty entries are removed before nesting, so an
            // operand built from an empty value does not create an empty child.
            if(operands == null)
            {
                return string.Empty;
            }

            List<string> listOperands = new List<string>();
            for (int iOper = 0; iOper < operands.Length; iOper++)
            {
                string operand = operands[iOper];
                if (!string.IsNullOrEmpty(operand))
                {
                    listOperands.Add(operand);
                }
            }

            return UnionOperands(listOperands, operandTag);
        }

        /// <summary>
        /// Объединение операндов
        /// </summary>
        /// <param name="listOperands"></param>
        /// <param name="operandTag"></param>
        /// <returns></returns>
        public static string UnionOperands(List<string> listOperands, string operandTag)
        {
            // CAML And and Or take two children, so operands are paired left to right and the pass
            // repeats until one element remains; an odd last operand moves to the next pass
            // unchanged. Example: A, B, C with Or give [<Or>AB</Or>, C] and then
            // <Or><Or>AB</Or>C</Or>. An empty list gives an empty string, and a single operand is
            // returned unwrapped.
            if (!(0 < listOperands.Count))
            {
                return string.Empty;
            }

            if (1 == listOperands.Count)
            {
                return listOperands[0];
            }
            List<string> listResult = new List<string>();

            for (int i = 0; i < listOperands.Count; i += 2)
            {
                string firstOperand = listOperands[i];
                if (listOperands.Count == i + 1)
                {
                    listResult.Add(firstOperand);
                }
                else
                {
                    string secondOperand = listOperands[i + 1];
                    string union = string.Format("<{0}>{1}{2}</{0}>", operandTag, firstOperand, secondOperand);
                    listResult.Add(union);
                }
            }

            return UnionOperands(listResult, operandTag);
        }

    }


}
