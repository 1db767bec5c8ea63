using System.Data.Entity.Validation;
using System.Linq;

namespace CyneVan.EF
{
    public static class EntityFrameworkExceptionHelper
    {
        /// <summary>
        /// One line per failed property: entity type, property and message.
        /// </summary>
        public static string GetValidationErrors(DbEntityValidationException e)
        {
            return string.Join("; ", e.EntityValidationErrors.SelectMany(v => v.ValidationErrors
                .Select(err => v.Entry.Entity.GetType().Name + "." + err.PropertyName + ": " + err.ErrorMessage)));
        }
    }
}
