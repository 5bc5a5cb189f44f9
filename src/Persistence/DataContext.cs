/*
 * EF Core context exposing one set per entity. Program builds the MariaDB schema from these sets
 * with EnsureCreated, and every handler reads and writes through a request-scoped instance.
 */
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Persistence
{
    public class DataContext : DbContext
    {
        public DataContext(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// This is a plain DbContext, so AppUser, with its inherited IdentityUser properties, is
        /// mapped like any other entity under this set.
        /// </summary>
        public DbSet<AppUser> User { get; set; }
        public DbSet<SGPersona> SGPersona { get; set; }
        public DbSet<CATCursos> CATCursos { get; set; }
        public DbSet<CATEdiciones> CATEdiciones { get; set; }
        public DbSet<CATInscripciones> CATInscripciones { get; set; }
        public DbSet<CATConvenios> CATConvenios { get; set; }
        public DbSet<CCTCuenta> CCTCuenta { get; set; }
        public DbSet<CCTMovimientos> CCTMovimientos { get; set; }
        public DbSet<CCTExoneraciones> CCTExoneraciones { get; set; }
        public DbSet<CCTExoneracionesTransXCursos> CCTExoneracionesTransXCursos { get; set; }
        public DbSet<CCTPlanCuotas> CCTPlanCuotas { get; set; }
    }
}
