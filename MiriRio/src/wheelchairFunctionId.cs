/*
 * Holds a function ID's label, numeric ID, X and Y, view and edit levels, and a Value that
 * WheelchairDefinition.GetSystemId matches against.
 */
namespace MiriRio
{
    [ClassName("WheelchairFunctionId")]
    public class WheelchairFunctionId
    {
        public string Label { get; set; }
        public int Id { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int ViewLevel { get; set; }
        public int EditLevel { get; set; }
        public uint Value { get; set; }

        public WheelchairFunctionId()
        {
            Label = string.Empty;
            Id = 0;
            X = 0;
            Y = 0;
            // Both levels default to 5 here; the other constructor takes them as given.
            ViewLevel = 5;
            EditLevel = 5;
            Value = 0;
        }

        public WheelchairFunctionId(string label, int id, int x, int y, int view, int edit)
        {
            Label = label;
            Id = id;
            X = x;
            Y = y;
            ViewLevel = view;
            EditLevel = edit;
            // Value is not a constructor argument and starts at 0 in both constructors, so it has
            // to be set afterwards through its property.
            Value = 0;
        }

        public override string ToString()
        {
            return string.Format("Label: {0} Id: {1} X: {2} Y: {3} Value: {4}", Label, Id, X, Y, Value);
        }
    }
}
