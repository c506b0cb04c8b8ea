namespace Velnovio.Network
{
    /// <summary>
    /// Raised by a channel when one of its properties changes.
    /// </summary>
    public delegate void PropertyChangedDelegate(object sender, PropertyChangedArgs args);

    /// <summary>
    /// The name of the changed property and its new value.
    /// </summary>
    public class PropertyChangedArgs
    {
        private string _propertyName;
        private object _propertyValue;

        public string PropertyName { get { return _propertyName; } }

        public object PropertyValue { get { return _propertyValue; } }

        public PropertyChangedArgs(string propertyName, object propertyValue)
        {
            _propertyName = propertyName;
            _propertyValue = propertyValue;
        }
    }
}
