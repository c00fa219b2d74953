using System.Collections.Generic;

namespace ALBELOR.Data
{
    public class Unit
    {
        public string DbName { get; set; }
        public bool HasDatabaseIdentity { get; set; }
        // Filled by the Field constructor, in the order the fields are made.
        public List<Field> Fields { get; } = new List<Field>();
    }
}
