/*
 * Entity behind a convenio; the test expects its name to be stored as the inscription's
 * Institucion.
 */
namespace Domain
{
    public class SGTEntidad
    {
        public int Id { get; set; }
        public string Entidad { get; set; }
    }
}
