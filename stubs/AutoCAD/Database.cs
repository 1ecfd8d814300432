// Stand-in for Civil 3D's / AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): a drawing's database, its tables,
// dictionaries, transactions and object ids. Changes take effect at once; a transaction does not roll them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // An error of the API, named by its status.
    public class Exception : System.Exception
    {
        public Exception(string errorStatus) : base(errorStatus) { }
    }

    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public enum DxfCode { Start = 0 }

    // The values are those of the INSUNITS system variable.
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Decimeters = 14 }

    public static class UnitsConverter
    {
        private static readonly Dictionary<UnitsValue, double> metresPerUnit = new Dictionary<UnitsValue, double>
        {
            [UnitsValue.Inches] = 0.0254, [UnitsValue.Feet] = 0.3048, [UnitsValue.Millimeters] = 0.001, [UnitsValue.Centimeters] = 0.01,
            [UnitsValue.Meters] = 1, [UnitsValue.Kilometers] = 1000, [UnitsValue.Decimeters] = 0.1
        };

        public static double GetConversionFactor(UnitsValue from, UnitsValue to) => metresPerUnit[from] / metresPerUnit[to];
    }

    public struct Handle
    {
        internal Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public bool IsNull => Target == null;
        public bool IsErased => Target != null && Target.IsErased;

        public static bool operator ==(ObjectId a, ObjectId b) => a.Target == b.Target;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Target != b.Target;
        public override bool Equals(object obj) => obj is ObjectId id && id == this;
        public override int GetHashCode() => Target?.GetHashCode() ?? 0;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId => new ObjectId(Database == null ? null : this);
        public ObjectId Id => ObjectId;
        public Handle Handle { get; private set; }
        public Database Database { get; private set; }
        public bool IsErased { get; private set; }

        public void Erase(bool erasing) => IsErased = erasing;
        public void Dispose() { }

        internal ObjectId AddTo(Database database)
        {
            Database = database;
            Handle = new Handle(++database.lastHandle);
            return ObjectId;
        }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>();
        /// <summary>
        /// A missing key throws KeyNotFoundException here, where AutoCAD throws its own error with
        /// eKeyNotFound.
        /// </summary>
        public ObjectId GetAt(string name) => entries[name];
        public ObjectId SetAt(string name, DBObject value) => entries[name] = value.AddTo(Database);
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> records = new List<ObjectId>();
        /// <summary>
        /// A name that is not in the table throws InvalidOperationException here, where AutoCAD
        /// throws its own error with eKeyNotFound; names are also matched case by case here, while
        /// AutoCAD's symbol table names are not case-sensitive.
        /// </summary>
        public ObjectId this[string name] => records.First(id => ((SymbolTableRecord)id.Target).Name == name);

        public ObjectId Add(SymbolTableRecord record)
        {
            records.Add(record.AddTo(Database));
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }

    public class LayerTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromRgb(255, 255, 255);
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<ObjectId> entities = new List<ObjectId>();

        // New entities go on layer 0 with the material ByLayer, unless they name their own.
        public ObjectId AppendEntity(Entity entity)
        {
            entity.AddTo(Database);
            entity.BlockName = Name;
            if (entity.LayerId.IsNull) entity.LayerId = ((LayerTable)Database.LayerTableId.Target)["0"];
            if (entity.MaterialId.IsNull) entity.MaterialId = ((DBDictionary)Database.MaterialDictionaryId.Target).GetAt("ByLayer");
            entities.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => !id.Target.IsErased).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTableRecord : GraphicsSystem.View, IDisposable
    {
        public ObjectId VisualStyleId { get; set; }
        public void Dispose() { }
    }

    public class Database
    {
        internal long lastHandle;

        // A new drawing: model space, layer 0, the materials ByLayer, ByBlock and Global, and two visual styles.
        public Database()
        {
            var blocks = new BlockTable();
            BlockTableId = blocks.AddTo(this);
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var layers = new LayerTable();
            LayerTableId = layers.AddTo(this);
            layers.Add(new LayerTableRecord { Name = "0" });
            var materials = new DBDictionary();
            MaterialDictionaryId = materials.AddTo(this);
            foreach (var name in new[] { "ByLayer", "ByBlock", "Global" })
            {
                materials.SetAt(name, new Material { Name = name });
            }
            var visualStyles = new DBDictionary();
            VisualStyleDictionaryId = visualStyles.AddTo(this);
            visualStyles.SetAt("2dWireframe", new DBObject());
            visualStyles.SetAt("Wireframe", new DBObject());
        }

        public UnitsValue Insunits { get; set; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId MaterialDictionaryId { get; }
        public ObjectId VisualStyleDictionaryId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        internal BlockTableRecord ModelSpace => (BlockTableRecord)((BlockTable)BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>
    /// GetObject ignores the open mode here, so an object opened ForRead can still be changed;
    /// AutoCAD throws eNotOpenForWrite on that.
    /// </summary>
    public class Transaction : IDisposable
    {
        // An erased object can't be opened.
        public DBObject GetObject(ObjectId id, OpenMode mode) =>
            id.IsNull ? throw new Exception("eNullObjectId") : id.IsErased ? throw new Exception("eWasErased") : id.Target;
        /// <summary>
        /// Does nothing here; in AutoCAD it hands the new object to the transaction, which closes
        /// it on commit or drops it on abort.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }
}
