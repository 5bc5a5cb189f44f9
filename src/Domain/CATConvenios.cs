/*
 * Agreement with an entity for one edition, found by its institutional code. Participantes caps
 * how many students may use it, and the convenio test expects Monto 1000 with Descuento 10 to
 * produce a charge of 900.
 */
namespace Domain
{
    public class CATConvenios
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public string CodigoInstitucional { get; set; }
        public int SGTEntidadId { get; set; }
        public SGTEntidad SGTEntidad { get; set; }
        public int EstadoConvenio { get; set; }
        public int Participantes { get; set; }
        public decimal Monto { get; set; }
        public decimal Descuento { get; set; }
        public int PagoExoneracion { get; set; }
    }
}
