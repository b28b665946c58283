/*
 * Describes a switchbox layout for XML storage: a named layout with a bitmap name and a list of
 * actuator layouts. Each actuator carries its type, page, speed, up and down buttons, latch time
 * and two spare values as attributes. Both classes implement Clone so a layout can be edited as a
 * copy, and cloning a switchbox also clones each of its actuators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace MiriRio
{
    [ClassName("ActuatorLayout")]
    #region ActuatorLayout Class
    public class ActuatorLayout : ICloneable
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute] 
        public uint Type { get; set; }

        [XmlAttribute]
        public uint Page { get; set; }

        [XmlAttribute] 
        public uint Speed { get; set; }

        [XmlAttribute] 
        public uint ButtonUp { get; set; }

        [XmlAttribute] 
        public uint ButtonDown { get; set; }

        [XmlAttribute]
        public uint LatchTime { get; set; }

        [XmlAttribute]
        public uint Spare1 { get; set; }

        [XmlAttribute]
        public uint Spare2 { get; set; }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor. This one sets the default name Actuator
        /// and zeroes every number before any attributes are read.
        /// </summary>
        public ActuatorLayout()
        {
            Name = "Actuator";
            Type = 0;
            Page = 0;
            Speed = 0;
            ButtonUp = 0;
            ButtonDown = 0;
            LatchTime = 0;
            Spare1 = 0;
            Spare2 = 0;
        }

        public ActuatorLayout(string name)
        {
            Name = name;
            Type = 0;
            Page = 0;
            Speed = 0;
            ButtonUp = 0;
            ButtonDown = 0;
            LatchTime = 0;
            Spare1 = 0;
            Spare2 = 0;
        }

        /// <summary>
        /// Leaves LatchTime and both spare values at zero.
        /// </summary>
        public ActuatorLayout(string name, uint type, uint page, uint speed, uint buttonUp, uint buttonDown)
        {
            Name = name;
            Type = type;
            Page = page;
            Speed = speed;
            ButtonUp = buttonUp;
            ButtonDown = buttonDown;
            LatchTime = 0;
            Spare1 = 0;
            Spare2 = 0;
        }

        public ActuatorLayout(string name, uint type, uint page, uint speed, uint buttonUp, uint buttonDown, uint latchTime, uint spare1, uint spare2)
        {
            Name = name;
            Type = type;
            Page = page;
            Speed = speed;
            ButtonUp = buttonUp;
            ButtonDown = buttonDown;
            LatchTime = latchTime;
            Spare1 = spare1;
            Spare2 = spare2;
        }

        public override string ToString()
        {
            return string.Format("Name: {0}, Type: {1}, Page: {2}, Speed: {3}, ButtonUp: {4}, ButtonDown: {5}, LatchTime: {6}, Spare1: {7}, Spare2: {8}"
                                 , Name, Type, Page, Speed, ButtonUp, ButtonDown, LatchTime, Spare1, Spare2);
        }

        /// <summary>
        /// Every field is a value type or a string, so the copy shares nothing that can be changed
        /// through the original.
        /// </summary>
        public object Clone()
        {
            return new ActuatorLayout()
                   {
                       Name = Name,
                       Type = Type,
                       Page = Page,
                       Speed = Speed,
                       ButtonUp = ButtonUp, 
                       ButtonDown = ButtonDown, 
                       LatchTime = LatchTime,
                       Spare1 = Spare1,
                       Spare2 = Spare2
                   };
        }
    }
    #endregion

    [ClassName("SwitchboxLayout")]
    #region SwitchboxLayout Class
    public class SwitchboxLayout : ICloneable
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute] 
        public string Bitmap { get; set; }

        /// <summary>
        /// No wrapper element: each ActuatorLayout child of the switchbox element becomes one list
        /// item, in document order.
        /// </summary>
        [XmlElement("ActuatorLayout")]
        public List<ActuatorLayout> Actuators { get; set; }

        public SwitchboxLayout()
        {
            Name = "Layout";
            Bitmap = "Layout";
            Actuators = new List<ActuatorLayout>();
        }

        public override string ToString()
        {
            return string.Format("Name:{0}, actuators: {1}", Name, Actuators.Count);
        }

        /// <summary>
        /// A deep copy: the clone gets its own list of cloned actuators. Adding, removing or
        /// editing actuators on one does not affect the other.
        /// </summary>
        public object Clone()
        {
            var clone = new SwitchboxLayout();
            clone.Name = Name;
            clone.Bitmap = Bitmap;
            clone.Actuators = new List<ActuatorLayout>();
            foreach (var sal in Actuators)
            {
                clone.Actuators.Add((ActuatorLayout)sal.Clone());
            }

            return clone;
        }

        public ActuatorLayout GetActuator(int i)
        {
            // Returns null when i is at or past the end, so with 3 actuators GetActuator(3) gives
            // null. A negative i passes the check and the list indexer throws.
            return Actuators.Count <= i ? null : Actuators[i];
        }
    }
    #endregion
}
