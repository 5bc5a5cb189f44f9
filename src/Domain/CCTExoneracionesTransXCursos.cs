/*
 * Named group of transactions; in the test, Transacciones is a semicolon-separated string.
 */
namespace Domain
{
    public class CCTExoneracionesTransXCursos
    {
        public int Id { get; set; }
        public string Transacciones { get; set; }
    }
}
