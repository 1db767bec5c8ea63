namespace MelleVan { }
