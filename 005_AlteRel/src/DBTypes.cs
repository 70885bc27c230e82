/// <summary>
/// Lists database kinds; MySQL shares MariaDB's value 0, so they compare equal.
/// </summary>
public enum DBTypes
{
    MariaDB = 0,
    MySQL = MariaDB,
    SQLite = 1,
}
