/*
 * A student's exemption request for an edition. In the test, Transacciones holds the Id of a
 * CCTExoneracionesTransXCursos row, and a 40 percent request cuts a fee of 250 to 150.
 */
namespace Domain
{
    public class CCTExoneraciones
    {
        public int Id { get; set; }
        public string UserAlumnoId { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int Estado { get; set; }
        public int Transacciones { get; set; }
        public decimal porcentaje_de_solicitud { get; set; }
    }
}
