namespace ALBELOR.Data
{
    public class Field
    {
        public Unit Unit { get; }
        public string Name { get; set; }
        // The type word that Database.DbType and GetParameter switch on, such as "string" or "auto".
        public string DbType { get; set; }
        public int Size { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
        public bool IsColumn { get; set; } = true;
        public bool IsAutoCounter => DbType == "auto";

        // The field joins its unit here, so the two stay in step.
        public Field(Unit unit, string name, string dbtype)
        {
            Unit = unit;
            Name = name;
            DbType = dbtype;
            unit.Fields.Add(this);
        }
    }
}
