/*
 * Fee per edition and transaction type; the test seeds 250 with type 1 and expects that amount on
 * the movement.
 */
namespace Domain
{
    public class CCTPlanCuotas
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public decimal Monto { get; set; }
    }
}
