// Stand-in for the maker's data library (Alpata.Helper): builds parameterised commands from an
// entity's properties for its table Tbl{TypeName}.
namespace Alpata.Helper
{
    public static class DatabaseCommandHelper
    {
        private static IEnumerable<string> Columns(object entity) =>
            entity.GetType().GetProperties().Where(p => p.CanWrite && p.Name != "Id").Select(p => p.Name);

        public static string TakeUpdateCommand(this object entity) =>
            $"UPDATE Tbl{entity.GetType().Name} SET {string.Join(", ", Columns(entity).Select(c => $"{c}=@{c}"))} WHERE Id=@Id";

        public static string TakeInsertCommand(object entity) =>
            $"INSERT INTO Tbl{entity.GetType().Name} ({string.Join(", ", Columns(entity))}) VALUES ({string.Join(", ", Columns(entity).Select(c => "@" + c))})";
    }
}
