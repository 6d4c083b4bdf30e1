// Stand-in for the outside AgileLabs framework: items of a drop-down list.
namespace AgileLabs.AspNet.ComponentModels
{
    public class DisplayTextStringValuePair
    {
        public string? DisplayText { get; set; }

        public string? Value { get; set; }
    }

    public class DisplayTextNumberValuePair
    {
        public string? DisplayText { get; set; }

        public int Value { get; set; }
    }
}
