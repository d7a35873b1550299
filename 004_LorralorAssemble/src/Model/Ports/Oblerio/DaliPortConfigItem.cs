/*
 * Holds the settings of one DALI port entry (name, value range, direction flags, protocol type and
 * command) and writes and reads them as a versioned binary record. Assigning Command is the one
 * path that keeps the range in step: the setter stores the command, calls current() to set Min and
 * Max for it, then raises change events for Command, Min and Max. Serialize and DeSerialize must
 * handle the fields in the same order. Only the Command setter raises PropertyChanged; the other
 * setters just store their value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Oblerio
{
    /// <summary>
    /// Implements ISerializeMfc for the binary record and INotifyPropertyChanged so bound views can
    /// follow changes to Command and the range it sets.
    /// </summary>
    public class DaliPortConfigItem : ISerializeMfc, INotifyPropertyChanged
    {
        private bool isEditable;
        private bool isInput;
        private bool isOutput;
        private double min;
        private double max;
        private string name;
        private DaliProtocolTypes type;
        /// <summary>
        /// The field starts at DirectArcPower, but the constructor still assigns Command through
        /// its setter so that current() runs and sets the matching range.
        /// </summary>
        private DaliCommandNumber command = DaliCommandNumber.DirectArcPower;
        /// <summary>
        /// Format version written as the first byte of each record; DeSerialize accepts only the
        /// value 1.
        /// </summary>
        private Byte version = 1;
        /// <summary>
        /// Starts empty, and neither Serialize nor DeSerialize reads or writes it.
        /// </summary>
        public List<DaliPortConfigItem> MultiConfigs = new List<DaliPortConfigItem>();

        /// <summary>
        /// The last step, the Command assignment, calls current(), which leaves Min at 0 and Max at
        /// 100 for DirectArcPower. The type field is set directly, so it raises no event.
        /// </summary>
        public DaliPortConfigItem()
        {
            this.IsEditable = true;
            this.Max = UInt16.MaxValue;

            this.type = DaliProtocolTypes.DALIStandard16Bit;
            this.Command = DaliCommandNumber.DirectArcPower;
        }

        public bool IsEditable { get => isEditable; set => isEditable = value; }
        public bool IsInput { get => isInput; set => isInput = value; }
        public bool IsOutput { get => isOutput; set => isOutput = value; }
        public double Min { get => min; set => min = value; }
        public double Max { get => max; set => max = value; }
        public string Name { get => name; set => name = value; }
        public DaliProtocolTypes Type { get => type; set => type = value; }
        /// <summary>
        /// The order matters: current() must run before the Min and Max events, or listeners would
        /// read the range of the previous command.
        /// </summary>
        public DaliCommandNumber Command { get => command; set
            {
                this.command = value;
                OnPropertyChanged("Command");

                this.current();

                OnPropertyChanged("Min");
                OnPropertyChanged("Max");
            }
        }

        /// <summary>
        /// Maps the current command to its allowed value range by writing Min and Max through their
        /// setters, which raise no events themselves. For example, GoToScene3 gives 0 to 1, and
        /// QueryActualLevel gives 0 to 255.
        /// </summary>
        private void current()
        {
            switch(this.Command)
            {
                // A direct arc power value is treated as a percentage, 0 to 100.
                case DaliCommandNumber.DirectArcPower:
                    this.Min = 0;
                    this.Max = 100;
                    break;
                // Switching, stepping, scene and group commands take a two-state value, 0 or 1.
                case DaliCommandNumber.Off:
                case DaliCommandNumber.Up:
                case DaliCommandNumber.Down:
                case DaliCommandNumber.StepUp:
                case DaliCommandNumber.StepDown:
                case DaliCommandNumber.RecallMaxLevel:
                case DaliCommandNumber.RecallMinLevel:
                case DaliCommandNumber.StepDownAndOff:
                case DaliCommandNumber.OnAndStepUp:
                case DaliCommandNumber.GoToScene0:
                case DaliCommandNumber.GoToScene1:
                case DaliCommandNumber.GoToScene2:
                case DaliCommandNumber.GoToScene3:
                case DaliCommandNumber.GoToScene4:
                case DaliCommandNumber.GoToScene5:
                case DaliCommandNumber.GoToScene6:
                case DaliCommandNumber.GoToScene7:
                case DaliCommandNumber.GoToScene8:
                case DaliCommandNumber.GoToScene9:
                case DaliCommandNumber.GoToScene10:
                case DaliCommandNumber.GoToScene11:
                case DaliCommandNumber.GoToScene12:
                case DaliCommandNumber.GoToScene13:
                case DaliCommandNumber.GoToScene14:
                case DaliCommandNumber.GoToScene15:
                case DaliCommandNumber.AddToGroup0:
                case DaliCommandNumber.AddToGroup1:
                case DaliCommandNumber.AddToGroup2:
                case DaliCommandNumber.AddToGroup3:
                case DaliCommandNumber.AddToGroup4:
                case DaliCommandNumber.AddToGroup5:
                case DaliCommandNumber.AddToGroup6:
                case DaliCommandNumber.AddToGroup7:
                case DaliCommandNumber.AddToGroup8:
                case DaliCommandNumber.AddToGroup9:
                case DaliCommandNumber.AddToGroup10:
                case DaliCommandNumber.AddToGroup11:
                case DaliCommandNumber.AddToGroup12:
                case DaliCommandNumber.AddToGroup13:
                case DaliCommandNumber.AddToGroup14:
                case DaliCommandNumber.AddToGroup15:
                case DaliCommandNumber.RemoveFromGroup0:
                case DaliCommandNumber.RemoveFromGroup1:
                case DaliCommandNumber.RemoveFromGroup2:
                case DaliCommandNumber.RemoveFromGroup3:
                case DaliCommandNumber.RemoveFromGroup4:
                case DaliCommandNumber.RemoveFromGroup5:
                case DaliCommandNumber.RemoveFromGroup6:
                case DaliCommandNumber.RemoveFromGroup7:
                case DaliCommandNumber.RemoveFromGroup8:
                case DaliCommandNumber.RemoveFromGroup9:
                case DaliCommandNumber.RemoveFromGroup10:
                case DaliCommandNumber.RemoveFromGroup11:
                case DaliCommandNumber.RemoveFromGroup12:
                case DaliCommandNumber.RemoveFromGroup13:
                case DaliCommandNumber.RemoveFromGroup14:
                case DaliCommandNumber.RemoveFromGroup15:
                    this.Min = 0;
                    this.Max = 1;
                    break;
                // The query commands and the numbered commands below all get the full byte range,
                // 0 to 255, since byte.MaxValue is 255.
                case DaliCommandNumber.QueryStatus:
                case DaliCommandNumber.QueryLampFailure:
                    this.Min = 0;
                    this.Max = byte.MaxValue;
                    break;
                case DaliCommandNumber.QueryActualLevel:
                    this.Min = 0;
                    this.Max = byte.MaxValue;
                    break;
                case DaliCommandNumber.Cmd200:
                    this.Min = 0;
                    this.Max = byte.MaxValue;
                    break;
                case DaliCommandNumber.Cmd205:
                    this.Min = 0;
                    this.Max = byte.MaxValue;
                    break;
                case DaliCommandNumber.Cmd206:
                    this.Min = 0;
                    this.Max = 255;
                    break;
                case DaliCommandNumber.Cmd210:
                    this.Min = 0;
                    this.Max = 255;
                    break;
                // Any command not listed above also gets 0 to 255.
                default:
                    this.Min = 0;
                    this.Max = 255;
                    break;
            }
        }

        /// <summary>
        /// Writes the version byte, then Name, Min, Max, IsInput, IsOutput, Type as one byte and
        /// Command as an unsigned 16-bit value. DeSerialize reads them back in this exact order, so
        /// a new field must be added at the same place in both methods.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(version);
            stream.Write(serializer.SerializeString(this.Name));
            stream.Write(serializer.SerializeDouble(this.Min));
            stream.Write(serializer.SerializeDouble(this.Max));
            stream.Write(serializer.SerializeBool(this.IsInput));
            stream.Write(serializer.SerializeBool(this.IsOutput));
            stream.Write(serializer.SerializeByte((byte)this.Type));
            stream.Write(serializer.SerializeUshort((ushort)this.Command));
        }

        /// <summary>
        /// Reads a record written by Serialize into this instance, overwriting each field in the
        /// order it was written.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Stream.ReadByte returns -1 at the end of the stream, and the byte cast turns that
            // into 255, so an empty stream also fails the version check.
            var ver = (byte)stream.ReadByte();
            if (ver == 1)
            {
                this.Name = serializer.DeSerializeString(stream);
                this.Min = serializer.DeSerializeDouble(stream);
                this.Max = serializer.DeSerializeDouble(stream);
                this.IsInput = serializer.DeSerializeBool(stream);
                this.IsOutput = serializer.DeSerializeBool(stream);
                this.Type = (DaliProtocolTypes)(byte)stream.ReadByte();
                // Assigning through the setter runs current() and raises the Command, Min and Max
                // events while the record is loading.
                this.Command = (DaliCommandNumber)serializer.DeSerializeUshort(stream);
                
            }
            else
            {
                // Thrown for any version byte other than 1, with the version read appended to the
                // message.
                throw new NotSupportedException("前不支持此版本的数据"+ver.ToString());
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name when at least one handler is attached, and
        /// does nothing otherwise.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
