/*
 * One line on a student's account; it is added through SetOperaciones and removed by IdCliente and
 * Cuenta on unenrolment.
 */
using System;

namespace Domain
{
    public class CCTMovimientos
    {
        public int Id { get; set; }
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public decimal Monto { get; set; }
        public string CodigoCurso { get; set; }
        public int Cuota { get; set; }
        public int Origen { get; set; }
        public DateTime FechaMovimiento { get; set; }
        public string Usuario { get; set; }
    }
}
