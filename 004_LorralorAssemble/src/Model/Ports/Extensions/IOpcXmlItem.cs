/*
 * An item spec plus an object-typed value, its timestamp, and hooks for time, quality and
 * communication errors.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    public interface IOpcXmlItem : IOpcXmlItemSpec
    {
        object GetValue();
        void SetValue(object value);

        System.DateTime TimeStamp { get; set; }

        void TimeError(System.DateTime wrongTime);
        void QualityError(string badQuality);
        void CommunicationError();
    }
}
