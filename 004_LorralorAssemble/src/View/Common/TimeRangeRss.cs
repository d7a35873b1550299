/*
 * Holds a week grid of 28 nullable double slots, four per day from Monday to Sunday, and pairs
 * each slot with a boolean active flag. Every slot and every flag is exposed as a property that
 * raises PropertyChanged. SetValues fills the grid from a flat list in day-major order.
 * SetValueOld takes one value, asks the ToTimeRange extension for its range code and copies the
 * value into the first slot of one or several days. Neither loader clears a slot or resets a flag:
 * they only switch flags on and overwrite values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Lorralor.Assemble.ViewModel.Common;

namespace Lorralor.Assemble.View.Common
{
    /// <summary>
    /// Implements INotifyPropertyChanged so that each setter reports the changed property name to
    /// any subscribed listener, such as a data binding. That includes each assignment made by
    /// SetValues or SetValueOld. No constructor is declared, so a new instance starts with every
    /// value null and every flag false.
    /// </summary>
    public class TimeRangeRss : INotifyPropertyChanged
    {
        #region Variables declaration public
        /// <summary>
        /// Value slots, one row per day from Monday to Sunday. Within a row the four fields back
        /// the properties numbered 1 to 4 in declaration order: Monday1 reads mon00, Monday2 mon05,
        /// Monday3 mon08 and Monday4 mon12. Every other day follows the same pattern. Null means
        /// the slot holds no value.
        /// </summary>
        private Nullable<double> mon00, mon05, mon08, mon12;
        private Nullable<double> tue00, tue05, tue08, tue12;
        private Nullable<double> wed00, wed05, wed08, wed12;
        private Nullable<double> thu00, thu05, thu08, thu12;
        private Nullable<double> fri00, fri05, fri08, fri12;
        private Nullable<double> sat00, sat05, sat08, sat12;
        private Nullable<double> sun00, sun05, sun08, sun12;
        /// <summary>
        /// Active flags laid out like the value fields above: IstActiveMon00 backs IsActivMonday1,
        /// IstActiveMon12 backs IsActivMonday4, and so on. Both loaders set a flag to true in the
        /// same step as they store a non-null value in the matching slot.
        /// </summary>
        private bool IstActiveMon00, IstActiveMon05, IstActiveMon08, IstActiveMon12;
        private bool IstActiveTue00, IstActiveTue05, IstActiveTue08, IstActiveTue12;
        private bool IstActiveWed00, IstActiveWed05, IstActiveWed08, IstActiveWed12;
        private bool IstActiveThu00, IstActiveThu05, IstActiveThu08, IstActiveThu12;
        private bool IstActiveFri00, IstActiveFri05, IstActiveFri08, IstActiveFri12;
        private bool IstActiveSat00, IstActiveSat05, IstActiveSat08, IstActiveSat12;
        private bool IstActiveSun00, IstActiveSun05, IstActiveSun08, IstActiveSun12;
        #endregion

        #region Methods

        /// <summary>
        /// Spreads one value over the first slot of one or more days, chosen by the range code that
        /// ToTimeRange extracts from the value itself. Slots 2 to 4 of any day are never touched by
        /// this method.
        /// </summary>
        public void SetValueOld(Nullable<double> oldValue)
        {
            // A null value returns at once, without calling ToTimeRange or changing any slot.
            if(oldValue != null)
            {
            int tR;
            int tC;
            int min;
            int max;
            int idSoures;

            // ToTimeRange is an extension on the nullable double; of its five outputs only tR is
            // read, to choose the days in the switch below.
            oldValue.ToTimeRange(out tR, out tC, out min, out max, out idSoures);

            // Codes 1 to 7 pick a single day, Monday to Sunday in that order. Code 8 selects all
            // seven days, 0 selects Monday to Friday and 9 selects Saturday and Sunday. Any other
            // code matches no case and leaves the grid as it was. For example, a value whose code
            // is 9 sets IsActivSaturday1, Saturday1, IsActivSunday1 and Sunday1, which raises four
            // PropertyChanged events.
            switch (tR)
            {
                case 1://co zacheplene na ponedıluk
                    // In every case the flag is set before the value, so a listener reacting to
                    // the value change already sees the slot marked active.
                    IsActivMonday1 = true;
                    Monday1 = oldValue;
                    break;

                case 2://co zacheplene na vivtorok
                    IsActivTuesday1 = true;
                    Tuesday1 = oldValue;
                    break;

                case 3://co zacheplene na sereda
                    IsActivWednesday1 = true;
                    Wednesday1 = oldValue;
                    break;

                case 4://co zacheplene na cheverg
                    IsActivThursday1 = true;
                    Thursday1 = oldValue;
                    break;

                case 5://co zacheplene na pʼjatnucja
                    IsActivFriday1 = true;
                    Friday1 = oldValue;
                    break;

                case 6://co zacheplene na subotu
                    IsActivSaturday1 = true;
                    Saturday1 = oldValue;
                    break;

                case 7://co zacheplene na nedili
                    IsActivSunday1 = true;
                    Sunday1 = oldValue;
                    break;

                // The union of cases 1 to 7: seven flag assignments and seven value assignments,
                // each raising its own event.
                case 8:
                    IsActivMonday1 = true;
                    Monday1 = oldValue;
                    IsActivTuesday1 = true;
                    Tuesday1 = oldValue;
                    IsActivWednesday1 = true;
                    Wednesday1 = oldValue;
                    IsActivThursday1 = true;
                    Thursday1 = oldValue;
                    IsActivFriday1 = true;
                    Friday1 = oldValue;
                    IsActivSaturday1 = true;
                    Saturday1 = oldValue;
                    IsActivSunday1 = true;
                    Sunday1 = oldValue;
                    break;

                // Weekdays only; Saturday1, Sunday1 and their flags keep whatever they held
                // before.
                case 0:
                    IsActivMonday1 = true;
                    Monday1 = oldValue;
                    IsActivTuesday1 = true;
                    Tuesday1 = oldValue;
                    IsActivWednesday1 = true;
                    Wednesday1 = oldValue;
                    IsActivThursday1 = true;
                    Thursday1 = oldValue;
                    IsActivFriday1 = true;
                    Friday1 = oldValue;
                    break;

                // Weekend only; the five weekday first slots and their flags are left as they
                // were.
                case 9:
                    IsActivSaturday1 = true;
                    Saturday1 = oldValue;
                    IsActivSunday1 = true;
                    Sunday1 = oldValue;
                    break;
            }
            }

        }

        /// <summary>
        /// Loads the grid from a list in day-major order. Index i goes to day i / 4 (0 = Monday, 6
        /// = Sunday) and slot i % 4 + 1. For example, values[13] gives 13 / 4 = 3 and 13 % 4 = 1,
        /// so it lands in Thursday2 and switches on IsActivThursday2. Null entries are skipped and
        /// keep that slot's earlier value and flag, so calling this on a filled instance merges
        /// rather than replaces.
        /// </summary>
        public void SetValues(List<Nullable<double>> values)
        {
            // Any exception ends the load at the entry that raised it, and the empty catch
            // swallows it. Slots already processed keep their new values and later slots stay
            // unchanged. A list shorter than 28 entries fills only the slots it covers, and a null
            // list changes nothing. An entry on which ToTimeRange throws is not stored, and
            // neither is any entry after it.
            try
            {
                Nullable<double> tmp;

                int timeRange;
                int intervalIndex;
                int startMinute;
                int endMinute;
                int idsource;

                // tmp only serves the null test; values[0] is indexed again for the call and for
                // the assignment.
                tmp = values[0];
                if(tmp != null)
                {
                    // ToTimeRange runs before the flag and the value are set, so an exception from
                    // it leaves this slot and its flag untouched.
                    values[0].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivMonday1 = true;
                    Monday1 = values[0];
                }

                tmp = values[1];
                if (tmp != null)
                {
                    values[1].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivMonday2 = true;
                    Monday2 = values[1];
                }

                tmp = values[2];
                if (tmp != null)
                {
                    values[2].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivMonday3 = true;
                    Monday3 = values[2];
                }

                tmp = values[3];
                if (tmp != null)
                {
                    values[3].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivMonday4 = true;
                    Monday4 = values[3];
                }

                // Indexes 4 to 7 fill Tuesday1 to Tuesday4 in order.
                tmp = values[4];
                if (tmp != null)
                {
                    values[4].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivTuesday1 = true;
                    Tuesday1 = values[4];
                }

                tmp = values[5];
                if (tmp != null)
                {
                    values[5].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivTuesday2 = true;
                    Tuesday2 = values[5];
                }

                tmp = values[6];
                if (tmp != null)
                {
                    values[6].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivTuesday3 = true;
                    Tuesday3 = values[6];
                }

                tmp = values[7];
                if (tmp != null)
                {
                    values[7].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivTuesday4 = true;
                    Tuesday4 = values[7];
                }

                // Indexes 8 to 11 fill Wednesday1 to Wednesday4.
                tmp = values[8];
                if (tmp != null)
                {
                    values[8].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivWednesday1 = true;
                    Wednesday1 = values[8];
                }

                tmp = values[9];
                if (tmp != null)
                {
                    values[9].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivWednesday2 = true;
                    Wednesday2 = values[9];
                }

                tmp = values[10];
                if (tmp != null)
                {
                    values[10].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivWednesday3 = true;
                    Wednesday3 = values[10];
                }

                tmp = values[11];
                if (tmp != null)
                {
                    values[11].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivWednesday4 = true;
                    Wednesday4 = values[11];
                }

                // Indexes 12 to 15 fill Thursday1 to Thursday4.
                tmp = values[12];
                if (tmp != null)
                {
                    values[12].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivThursday1 = true;
                    Thursday1 = values[12];
                }

                tmp = values[13];
                if (tmp != null)
                {
                    values[13].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivThursday2 = true;
                    Thursday2 = values[13];
                }

                tmp = values[14];
                if (tmp != null)
                {
                    values[14].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivThursday3 = true;
                    Thursday3 = values[14];
                }

                tmp = values[15];
                if (tmp != null)
                {
                    values[15].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivThursday4 = true;
                    Thursday4 = values[15];
                }

                // Indexes 16 to 19 fill Friday1 to Friday4.
                tmp = values[16];
                if (tmp != null)
                {
                    values[16].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivFriday1 = true;
                    Friday1 = values[16];
                }

                tmp = values[17];
                if (tmp != null)
                {
                    values[17].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivFriday2 = true;
                    Friday2 = values[17];
                }

                tmp = values[18];
                if (tmp != null)
                {
                    values[18].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivFriday3 = true;
                    Friday3 = values[18];
                }

                tmp = values[19];
                if (tmp != null)
                {
                    values[19].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivFriday4 = true;
                    Friday4 = values[19];
                }

                // Indexes 20 to 23 fill Saturday1 to Saturday4.
                tmp = values[20];
                if (tmp != null)
                {
                    values[20].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSaturday1 = true;
                    Saturday1 = values[20];
                }

                tmp = values[21];
                if (tmp != null)
                {
                    values[21].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSaturday2 = true;
                    Saturday2 = values[21];
                }

                tmp = values[22];
                if (tmp != null)
                {
                    values[22].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSaturday3 = true;
                    Saturday3 = values[22];
                }

                tmp = values[23];
                if (tmp != null)
                {
                    values[23].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSaturday4 = true;
                    Saturday4 = values[23];
                }

                // Indexes 24 to 27 fill Sunday1 to Sunday4. Index 27 is the last one read, so
                // entries from 28 onward have no effect.
                tmp = values[24];
                if (tmp != null)
                {
                    values[24].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSunday1 = true;
                    Sunday1 = values[24];
                }

                tmp = values[25];
                if (tmp != null)
                {
                    values[25].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSunday2 = true;
                    Sunday2 = values[25];
                }

                tmp = values[26];
                if (tmp != null)
                {
                    values[26].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSunday3 = true;
                    Sunday3 = values[26];
                }

                tmp = values[27];
                if (tmp != null)
                {
                    values[27].ToTimeRange(out timeRange, out intervalIndex, out startMinute, out endMinute, out idsource);
                    IsActivSunday4 = true;
                    Sunday4 = values[27];
                }
            }
            catch (Exception) { }
        }
        #endregion
        #region Events
        #region INotifyPropertyChanged Members
        /// <summary>
        /// Raised synchronously by every setter in this class, once per assignment, carrying the
        /// property name exactly as written in that setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached; otherwise it invokes the handlers with this
        /// instance as sender. All setters route through here, so a derived class overriding this
        /// method sees every notification.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        #endregion

        #region Diferedcial

        #region Properties

        /// <summary>
        /// Written by SetValueOld for codes 1, 8 and 0, and by SetValues from index 0. The setter
        /// stores the value and raises the event even when the new value equals the old one; every
        /// setter below behaves the same way.
        /// </summary>
        public Nullable<double> Monday1
        {
            get { return mon00; }
            set
            {
                mon00 = value;
                OnPropertyChanged("Monday1");
            }
        }

        /// <summary>
        /// Of the two loaders, only SetValues writes this slot, from index 1, since SetValueOld
        /// fills first slots only.
        /// </summary>
        public Nullable<double> Monday2
        {
            get { return mon05; }
            set
            {
                mon05 = value;
                OnPropertyChanged("Monday2");
            }
        }

        public Nullable<double> Monday3
        {
            get { return mon08; }
            set
            {
                mon08 = value;
                OnPropertyChanged("Monday3");
            }
        }

        public Nullable<double> Monday4
        {
            get { return mon12; }
            set
            {
                mon12 = value;
                OnPropertyChanged("Monday4");
            }
        }

        /// <summary>
        /// Written by SetValueOld for codes 2, 8 and 0, and by SetValues from index 4.
        /// </summary>
        public Nullable<double> Tuesday1
        {
            get { return tue00; }
            set
            {
                tue00 = value;
                OnPropertyChanged("Tuesday1");
            }
        }

        public Nullable<double> Tuesday2
        {
            get { return tue05; }
            set
            {
                tue05 = value;
                OnPropertyChanged("Tuesday2");
            }
        }

        public Nullable<double> Tuesday3
        {
            get { return tue08; }
            set
            {
                tue08 = value;
                OnPropertyChanged("Tuesday3");
            }
        }

        public Nullable<double> Tuesday4
        {
            get { return tue12; }
            set
            {
                tue12 = value;
                OnPropertyChanged("Tuesday4");
            }
        }

        /// <summary>
        /// Written by SetValueOld for codes 3, 8 and 0, and by SetValues from index 8.
        /// </summary>
        public Nullable<double> Wednesday1
        {
            get { return wed00; }
            set
            {
                wed00 = value;
                OnPropertyChanged("Wednesday1");
            }
        }

        public Nullable<double> Wednesday2
        {
            get { return wed05; }
            set
            {
                wed05 = value;
                OnPropertyChanged("Wednesday2");
            }
        }

        public Nullable<double> Wednesday3
        {
            get { return wed08; }
            set
            {
                wed08 = value;
                OnPropertyChanged("Wednesday3");
            }
        }

        public Nullable<double> Wednesday4
        {
            get { return wed12; }
            set
            {
                wed12 = value;
                OnPropertyChanged("Wednesday4");
            }
        }

        /// <summary>
        /// Written by SetValueOld for codes 4, 8 and 0, and by SetValues from index 12.
        /// </summary>
        public Nullable<double> Thursday1
        {
            get { return thu00; }
            set
            {
                thu00 = value;
                OnPropertyChanged("Thursday1");
            }
        }

        public Nullable<double> Thursday2
        {
            get { return thu05; }
            set
            {
                thu05 = value;
                OnPropertyChanged("Thursday2");
            }
        }

        public Nullable<double> Thursday3
        {
            get { return thu08; }
            set
            {
                thu08 = value;
                OnPropertyChanged("Thursday3");
            }
        }

        public Nullable<double> Thursday4
        {
            get { return thu12; }
            set
            {
                thu12 = value;
                OnPropertyChanged("Thursday4");
            }
        }

        /// <summary>
        /// Written by SetValueOld for codes 5, 8 and 0, and by SetValues from index 16.
        /// </summary>
        public Nullable<double> Friday1
        {
            get { return fri00; }
            set
            {
                fri00 = value;
                OnPropertyChanged("Friday1");
            }
        }

        public Nullable<double> Friday2
        {
            get { return fri05; }
            set
            {
                fri05 = value;
                OnPropertyChanged("Friday2");
            }
        }

        public Nullable<double> Friday3
        {
            get { return fri08; }
            set
            {
                fri08 = value;
                OnPropertyChanged("Friday3");
            }
        }

        public Nullable<double> Friday4
        {
            get { return fri12; }
            set
            {
                fri12 = value;
                OnPropertyChanged("Friday4");
            }
        }

        /// <summary>
        /// Written by SetValueOld for codes 6, 8 and 9, and by SetValues from index 20; code 0
        /// skips it.
        /// </summary>
        public Nullable<double> Saturday1
        {
            get { return sat00; }
            set
            {
                sat00 = value;
                OnPropertyChanged("Saturday1");
            }
        }

        public Nullable<double> Saturday2
        {
            get { return sat05; }
            set
            {
                sat05 = value;
                OnPropertyChanged("Saturday2");
            }
        }

        public Nullable<double> Saturday3
        {
            get { return sat08; }
            set
            {
                sat08 = value;
                OnPropertyChanged("Saturday3");
            }
        }

        public Nullable<double> Saturday4
        {
            get { return sat12; }
            set
            {
                sat12 = value;
                OnPropertyChanged("Saturday4");
            }
        }

        /// <summary>
        /// Written by SetValueOld for codes 7, 8 and 9, and by SetValues from index 24.
        /// </summary>
        public Nullable<double> Sunday1
        {
            get { return sun00; }
            set
            {
                sun00 = value;
                OnPropertyChanged("Sunday1");
            }
        }

        public Nullable<double> Sunday2
        {
            get { return sun05; }
            set
            {
                sun05 = value;
                OnPropertyChanged("Sunday2");
            }
        }

        public Nullable<double> Sunday3
        {
            get { return sun08; }
            set
            {
                sun08 = value;
                OnPropertyChanged("Sunday3");
            }
        }

        /// <summary>
        /// Last slot of the grid, filled only by SetValues from index 27.
        /// </summary>
        public Nullable<double> Sunday4
        {
            get { return sun12; }
            set
            {
                sun12 = value;
                OnPropertyChanged("Sunday4");
            }
        }


        /// <summary>
        /// Flag for Monday1. Both loaders only ever assign true, so once on it stays on unless a
        /// caller assigns false directly. Like the value setters, every assignment raises
        /// PropertyChanged, even an unchanged one.
        /// </summary>
        public bool IsActivMonday1
        {
            get { return IstActiveMon00; }
            set
            {
                IstActiveMon00 = value;
                OnPropertyChanged("IsActivMonday1");
            }
        }

        public bool IsActivMonday2
        {
            get { return IstActiveMon05; }
            set
            {
                IstActiveMon05 = value;
                OnPropertyChanged("IsActivMonday2");
            }
        }

        public bool IsActivMonday3
        {
            get { return IstActiveMon08; }
            set
            {
                IstActiveMon08 = value;
                OnPropertyChanged("IsActivMonday3");
            }
        }

        public bool IsActivMonday4
        {
            get { return IstActiveMon12; }
            set
            {
                IstActiveMon12 = value;
                OnPropertyChanged("IsActivMonday4");
            }
        }

        /// <summary>
        /// Switched on by SetValueOld codes 2, 8 and 0, and by SetValues index 4, always just
        /// before Tuesday1 is written.
        /// </summary>
        public bool IsActivTuesday1
        {
            get { return IstActiveTue00; }
            set
            {
                IstActiveTue00 = value;
                OnPropertyChanged("IsActivTuesday1");
            }
        }

        public bool IsActivTuesday2
        {
            get { return IstActiveTue05; }
            set
            {
                IstActiveTue05 = value;
                OnPropertyChanged("IsActivTuesday2");
            }
        }

        public bool IsActivTuesday3
        {
            get { return IstActiveTue08; }
            set
            {
                IstActiveTue08 = value;
                OnPropertyChanged("IsActivTuesday3");
            }
        }

        public bool IsActivTuesday4
        {
            get { return IstActiveTue12; }
            set
            {
                IstActiveTue12 = value;
                OnPropertyChanged("IsActivTuesday4");
            }
        }

        public bool IsActivWednesday1
        {
            get { return IstActiveWed00; }
            set
            {
                IstActiveWed00 = value;
                OnPropertyChanged("IsActivWednesday1");
            }
        }

        public bool IsActivWednesday2
        {
            get { return IstActiveWed05; }
            set
            {
                IstActiveWed05 = value;
                OnPropertyChanged("IsActivWednesday2");
            }
        }

        public bool IsActivWednesday3
        {
            get { return IstActiveWed08; }
            set
            {
                IstActiveWed08 = value;
                OnPropertyChanged("IsActivWednesday3");
            }
        }

        public bool IsActivWednesday4
        {
            get { return IstActiveWed12; }
            set
            {
                IstActiveWed12 = value;
                OnPropertyChanged("IsActivWednesday4");
            }
        }

        /// <summary>
        /// Switched on by SetValueOld codes 4, 8 and 0, and by SetValues index 12.
        /// </summary>
        public bool IsActivThursday1
        {
            get { return IstActiveThu00; }
            set
            {
                IstActiveThu00 = value;
                OnPropertyChanged("IsActivThursday1");
            }
        }

        public bool IsActivThursday2
        {
            get { return IstActiveThu05; }
            set
            {
                IstActiveThu05 = value;
                OnPropertyChanged("IsActivThursday2");
            }
        }

        public bool IsActivThursday3
        {
            get { return IstActiveThu08; }
            set
            {
                IstActiveThu08 = value;
                OnPropertyChanged("IsActivThursday3");
            }
        }

        public bool IsActivThursday4
        {
            get { return IstActiveThu12; }
            set
            {
                IstActiveThu12 = value;
                OnPropertyChanged("IsActivThursday4");
            }
        }

        /// <summary>
        /// Switched on by SetValueOld codes 5, 8 and 0, and by SetValues index 16, in each case
        /// right before Friday1 is assigned.
        /// </summary>
        public bool IsActivFriday1 { 
            get { return IstActiveFri00; }
            set 
            {
                IstActiveFri00 = value;
                OnPropertyChanged("IsActivFriday1");
            }
        }

        public bool IsActivFriday2
        {
            get { return IstActiveFri05; }
            set
            {
                IstActiveFri05 = value;
                OnPropertyChanged("IsActivFriday2");
            }
        }

        public bool IsActivFriday3
        {
            get { return IstActiveFri08; }
            set
            {
                IstActiveFri08 = value;
                OnPropertyChanged("IsActivFriday3");
            }
        }

        public bool IsActivFriday4
        {
            get { return IstActiveFri12; }
            set
            {
                IstActiveFri12 = value;
                OnPropertyChanged("IsActivFriday4");
            }
        }

        /// <summary>
        /// Switched on by SetValueOld codes 6, 8 and 9, and by SetValues index 20; code 0 leaves it
        /// as it was.
        /// </summary>
        public bool IsActivSaturday1
        {
            get { return IstActiveSat00; }
            set
            {
                IstActiveSat00 = value;
                OnPropertyChanged("IsActivSaturday1");
            }
        }

        public bool IsActivSaturday2
        {
            get { return IstActiveSat05; }
            set
            {
                IstActiveSat05 = value;
                OnPropertyChanged("IsActivSaturday2");
            }
        }

        public bool IsActivSaturday3
        {
            get { return IstActiveSat08; }
            set
            {
                IstActiveSat08 = value;
                OnPropertyChanged("IsActivSaturday3");
            }
        }

        public bool IsActivSaturday4
        {
            get { return IstActiveSat12; }
            set
            {
                IstActiveSat12 = value;
                OnPropertyChanged("IsActivSaturday4");
            }
        }

        /// <summary>
        /// Switched on by SetValueOld codes 7, 8 and 9, and by SetValues index 24.
        /// </summary>
        public bool IsActivSunday1
        {
            get { return IstActiveSun00; }
            set
            {
                IstActiveSun00 = value;
                OnPropertyChanged("IsActivSunday1");
            }
        }

        public bool IsActivSunday2
        {
            get { return IstActiveSun05; }
            set
            {
                IstActiveSun05 = value;
                OnPropertyChanged("IsActivSunday2");
            }
        }

        public bool IsActivSunday3
        {
            get { return IstActiveSun08; }
            set
            {
                IstActiveSun08 = value;
                OnPropertyChanged("IsActivSunday3");
            }
        }

        /// <summary>
        /// Of the two loaders, only SetValues, from index 27, sets this flag.
        /// </summary>
        public bool IsActivSunday4
        {
            get { return IstActiveSun12; }
            set
            {
                IstActiveSun12 = value;
                OnPropertyChanged("IsActivSunday4");
            }
        }
        #endregion
        #endregion
    }
}
