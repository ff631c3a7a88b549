using ObriVan.Components.Layout;
using ObriVan.Services;
