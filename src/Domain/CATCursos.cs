/*
 * A course; its CodigoCurso is copied onto movements, as the inscription test checks.
 */
namespace Domain
{
    public class CATCursos
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public string Nombre { get; set; }
    }
}
