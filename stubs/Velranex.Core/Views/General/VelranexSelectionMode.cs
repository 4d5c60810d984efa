// Stand-in for the host framework Velranex.Core: selection mode of Autocomplete.
namespace Velranex.Core.Views.Components.General
{
    public enum VelranexSelectionMode { Single, Multiple }
}
