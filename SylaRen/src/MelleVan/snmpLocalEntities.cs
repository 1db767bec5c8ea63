/*
 * Entity Framework context for the local database, exposing devices, OID dictionaries, groups and
 * types, reports, schedules and settings as DbSets.
 */
namespace MelleVan
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public class snmpLocalEntities : DbContext
    {
        /// <summary>
        /// The name= form requires a snmpLocalEntities connection string in the configuration file.
        /// </summary>
        public snmpLocalEntities()
            : base("name=snmpLocalEntities")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here rejects code-first model building, so the model must come from the
            // connection string's mapping metadata.
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<deviceFrequency> deviceFrequencies { get; set; }
        public virtual DbSet<device> devices { get; set; }
        public virtual DbSet<deviceType> deviceTypes { get; set; }
        public virtual DbSet<oidDictionary> oidDictionaries { get; set; }
        public virtual DbSet<oidGroup> oidGroups { get; set; }
        public virtual DbSet<oidType> oidTypes { get; set; }
        public virtual DbSet<report> reports { get; set; }
        public virtual DbSet<schedule> schedules { get; set; }
        public virtual DbSet<setting> settings { get; set; }
    }
}
