/*
 * An id, a type and a grid cell; XmlInclude lets XmlSerializer write a Rubbish wherever a
 * GameObject is declared.
 */
using System.Xml.Serialization;

namespace BusinessObjects
{
    [XmlInclude(typeof(Rubbish))]
    public class GameObject
    {
        public int Id { get; set; }

        public ObjectsType Type { get; set; }

        public int GridX { get; set; }

        public int GridY { get; set; }
    }
}
