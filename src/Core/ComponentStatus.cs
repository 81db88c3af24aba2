/*
 * Carries one named component's check result: an ok flag plus detail text.
 */
namespace PriviLin.Core
{
    public class ComponentStatus
    {
        public string Name;
        public bool Ok;
        public string Detail;
    }
}
