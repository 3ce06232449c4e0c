// Stands in for the maker's common library (appupdatercommon), which no registry serves.
namespace appupdatercommon.interfaces
{
    /// <summary>
    /// A control that draws itself in system colours while high contrast is on.
    /// </summary>
    public interface IHighContrastAware
    {
        void SetHighContrast(bool isHighContrast);
    }
}
