using System;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;

namespace WebAccessMobileCommon.Metadata
{
    /// <summary>
    /// A field of the repository as the client sees it: its definition and what the signed-in
    /// user may do with it. The type is the field type letter (S, L, N, I, H, D, A, T, B).
    /// </summary>
    [Serializable]
    public class WAMFieldDefinition
    {
        public int id;
        public string name;
        public int type;
        public int size;
        public bool multiValue;
        public bool required;
        public object defaultValue;
        public FieldFormat format;
        public string pattern;
        public string regex;
        public string regexErrorMsg;
        public bool canRead;
        public bool canModify;
        public bool canModifyOnNew;

        public WAMFieldDefinition(FieldInfo fieldInfo, WAMRepository repo)
        {
            id = fieldInfo.Id;
            name = fieldInfo.Name;
            type = TypeLetter(fieldInfo.FieldType);
            size = fieldInfo.Length;
            multiValue = fieldInfo.IsMultiValue;
            required = fieldInfo.IsRequired;
            defaultValue = fieldInfo.DefaultValue;
            format = fieldInfo.Format;
            pattern = fieldInfo.FormatPattern;
            regex = fieldInfo.Constraint;
            regexErrorMsg = fieldInfo.ConstraintError;

            // The rights come from the field cache, which reads them for all fields at once.
            FieldRights rights = repo.FieldCache.GetFieldRights(fieldInfo);
            canRead = (rights & FieldRights.ReadReal) != 0;
            canModify = (rights & FieldRights.Modify) != 0;
            canModifyOnNew = (rights & FieldRights.FillIn) != 0;
        }

        private static int TypeLetter(FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.String: return 'S';
                case FieldType.List: return 'L';
                case FieldType.Number: return 'N';
                case FieldType.LongInteger: return 'I';
                case FieldType.Integer: return 'H';
                case FieldType.Date: return 'D';
                case FieldType.DateTime: return 'A';
                case FieldType.Time: return 'T';
                case FieldType.Blob: return 'B';
                default: return 0;
            }
        }
    }
}
