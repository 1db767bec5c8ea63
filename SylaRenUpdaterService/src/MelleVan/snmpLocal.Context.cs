/*
 * Exposes the local tables as DbSets on an Entity Framework DbContext. Its connection comes from
 * the named connection string snmpLocalEntities in the application's configuration.
 */
namespace MelleVan
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public partial class snmpLocalEntities : DbContext
    {
        public snmpLocalEntities()
            : base("name=snmpLocalEntities")
        {
        }
    
        /// <summary>
        /// Throwing UnintentionalCodeFirstException means the model must come from the metadata
        /// named in that connection string. Building it by Code First conventions fails here.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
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
