/*
 * Defines the scheduling operations the web pages use, and one implementation that forwards each
 * of them to the backend schedule helper. LoadKnownRecordings turns the recording list into a
 * lookup from programme OID to recording. The Schedule overloads each build one helper call from a
 * programme: the record type, the start and end times and the day bitmask depend on which overload
 * is used. Every scheduling method catches any exception and returns false. It returns true only
 * when the helper call finished.
 */
using System;
using System.Collections;
using System.Web;
using System.Collections.Specialized;
using GBPVR.Public;
using GBPVR.Backend.Common;

namespace gbweb
{
    /// <summary>
    /// Schedule abstract class
    /// </summary>
    public abstract class Schedule
    {
        /// <summary>
        /// Subclasses return the full list of scheduled recordings. LoadKnownRecordings casts every
        /// element to ScheduledRecording.
        /// </summary>
        public abstract System.Collections.IList LoadRecordingSchedule();
        /// <summary>
        /// Gets know recordings from schedule. Ignores cancelled recordings.
        /// </summary>
        /// <returns>HybridDictionary (oid:ScheduledRecording)</returns>
        public IDictionary LoadKnownRecordings()
        {
            IList RSchedule = LoadRecordingSchedule();

            IDictionary Recordings = new HybridDictionary();

            foreach (ScheduledRecording SR in RSchedule)
            {
                // The filter is on the DELETED status. Recordings in any other status, including
                // failed or conflicting ones, are kept.
                if (SR.getRecordingStatus() == RecordingStatus.RECORDINGSTATUS_DELETED)
                { continue; }
                else
                {
                    // Recordings with no programme, such as those made without a programme, have
                    // no OID to key on and are left out.
                    if (SR.getProgramme() != null)
                    {
                        // If two recordings share a programme OID, the later one in the list
                        // replaces the earlier one.
                        Recordings[SR.getProgramme().getOID()] = SR;
                    }
                }
            }

            return Recordings;
        }
        
        #region "Schedule Parameters"
        /// <summary>
        /// Passed to the helper as the keep value by the repeating overloads. The overloads that
        /// take keepnumRecordings also pass that number as a separate argument.
        /// </summary>
        public const int Keep_All_Recordings = 0;
        /// <summary>
        /// Each day is a distinct power of two, so a set of days is the bitwise OR of their values.
        /// All seven together make 127.
        /// </summary>
        [Flags]
        public enum Day { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 };
        public enum Quality { High, Medium, Low, Custom1, Custom2, LiveTV };
        public enum DayType { SheduleThisDay, SheduleAnyDay, SheduleSpecificDays };
        #endregion

        public abstract Channel GetChannelByOID(int oid);
        public abstract Programme GetProgrammeByOID(int oid);
        public abstract ScheduledRecording GetScheduledRecordingByOID(int oid);
        public abstract void CancelScheduledRecording(ScheduledRecording scheduledRecording);

        public abstract bool ScheduleOnce(Programme programme);
        public abstract bool ScheduleOnce(Programme programme, Quality quality);
        public abstract bool ScheduleAnyTime(Programme programme);
        public abstract bool ScheduleAnyTime(Programme programme, Quality quality);
        public abstract bool ScheduleAnyTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings);
        public abstract bool ScheduleAnyTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings, ArrayList days);
        public abstract bool ScheduleThisTime(Programme programme);
        public abstract bool ScheduleThisTime(Programme programme, Quality quality);
        public abstract bool ScheduleThisTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings);
        public abstract bool ScheduleThisTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings, ArrayList days);

        public abstract IList GetListingsForTimePeriod(DateTime startTime, DateTime endTime);
    }

    /// <summary>
    /// GBPVR Schedule class
    /// </summary>
    public class GBPVRSchedule : Schedule
    {
        /// <summary>
        /// Fetches the helper singleton on every access rather than holding a reference.
        /// </summary>
        private IScheduleHelper scheduleHelper
        {
            get { return ScheduleHelper.getInstance(); }
        }
        public GBPVRSchedule()
        {
            // The returned list is discarded; the call has no other effect in this class.
            LoadRecordingSchedule();
        }
        public override IList LoadRecordingSchedule() { return scheduleHelper.LoadRecordingSchedule(); }
        public override Programme GetProgrammeByOID(int oid) { return scheduleHelper.GetProgrammeByOID(oid); }
        public override Channel GetChannelByOID(int oid) { return scheduleHelper.GetChannelByOID(oid); }
        public override void CancelScheduledRecording(ScheduledRecording scheduledRecording)
        {
            scheduleHelper.CancelScheduledRecording(scheduledRecording);
        }
        public override IList GetListingsForTimePeriod(DateTime startTime, DateTime endTime)
        {
            return scheduleHelper.GetListingsForTimePeriod(startTime,endTime);
        }
        /// <summary>
        /// Scans a freshly loaded schedule on every call, so each lookup costs a full load. Returns
        /// null when no recording has the OID.
        /// </summary>
        public override ScheduledRecording GetScheduledRecordingByOID(int oid)
        {
            IList recordings = scheduleHelper.LoadRecordingSchedule();
            foreach (ScheduledRecording SR in recordings)
            {
                if (SR.getOID() == oid)
                { return SR; }
            }
            //Not found
            return null;
        }
        
        public override bool ScheduleOnce(Programme programme)
        {
            // Any exception from the programme getters or the helper becomes a false result, and
            // the cause is lost.
            try
            {
                // Schedules this exact programme with its own channel and times, a type and keep
                // value of 0 and no title. The quality overload below adds the quality as an int.
                scheduleHelper.SheduleRecording(programme.getChannelOID(), programme.getStartTime(),
                                                                        programme.getEndTime(), programme, 0, 0, null);
            }
            catch
            { return false; }

            return true;
        }
        public override bool ScheduleOnce(Programme programme, Quality quality)
        {
            try
            {
                scheduleHelper.SheduleRecording(programme.getChannelOID(), programme.getStartTime(),
                                                                        programme.getEndTime(), programme, 0, 0, null, (int)quality);
            }
            catch
            { return false; }

            return true;
        }
        public override bool ScheduleAnyTime(Programme programme)
        {
            try
            {
                // Both times are left at MinValue and no programme object is passed. The repeating
                // recording is described only by its channel and the programme title.
                DateTime startTime = DateTime.MinValue;
                DateTime endTime = DateTime.MinValue;

                scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle());
            }
            catch
            { return false; }

            return true;
        }
        public override bool ScheduleAnyTime(Programme programme, Quality quality)
        {
            try
            {
                DateTime startTime = DateTime.MinValue;
                DateTime endTime = DateTime.MinValue;

                scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality);
            }
            catch
            { return false; }

            return true;
        }
        public override bool ScheduleAnyTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings)
        {
            try
            {
                DateTime startTime = DateTime.MinValue;
                DateTime endTime = DateTime.MinValue;
                // Only SheduleAnyDay and SheduleThisDay are handled here. SheduleSpecificDays
                // needs the overload that takes a day list.
                switch(dayType)
                {
                    case DayType.SheduleAnyDay:
                        // 127 is Sunday through Saturday ORed together, so the recording may
                        // repeat on any day.
                        scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality, keepnumRecordings, 127);
                    break;
                    case DayType.SheduleThisDay:
                        // DayOfWeek counts from Sunday = 0, so 2 to that power gives the matching
                        // Day flag. For example, a Wednesday start gives 2^3 = 8 = Day.Wednesday.
                        int ThisDayOfWeek = (int)Math.Pow(2, (int)programme.getStartTime().DayOfWeek);
                        scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality, keepnumRecordings, ThisDayOfWeek);
                    break;
                    // A day type this overload does not handle returns false without calling the
                    // helper.
                    default:
                        return false;
                }
            }
            catch
            { return false; }

            return true;
        }        
        public override bool ScheduleAnyTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings, ArrayList days)
        {
            try
            {
                DateTime startTime = DateTime.MinValue;
                DateTime endTime = DateTime.MinValue;
                switch (dayType)
                {
                    case DayType.SheduleSpecificDays:
                        // Starts empty. An empty day list therefore passes a mask of 0.
                        Day DayOfWeeks = 0;
                        for (int idx = 0; idx < days.Count;idx++)
                        {
                            // Each entry is unboxed to Day, so the entries must be boxed Day or
                            // int values. Any other type throws, and the catch below turns that
                            // into false. For example, Monday and Friday give 2 | 32 = 34. A
                            // repeated day changes nothing.
                            DayOfWeeks = DayOfWeeks | (Day)days[idx];
                        }
                        scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality, keepnumRecordings, (int)DayOfWeeks);
                        break;
                    default:
                        // Only SheduleSpecificDays is accepted here. Other day types return false
                        // and schedule nothing.
                        return false;
                }
            }
            catch
            { return false; }

            return true;
        }        
        public override bool ScheduleThisTime(Programme programme)
        {
            try
            {
                // Unlike ScheduleAnyTime, this passes the programme's real start and end times
                // with the repeating type, so the repeat is tied to this time slot.
                DateTime startTime = programme.getStartTime();
                DateTime endTime = programme.getEndTime();

                scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle());
            }
            catch
            { return false; }

            return true;
        }
        public override bool ScheduleThisTime(Programme programme, Quality quality)
        {
            try
            {
                DateTime startTime = programme.getStartTime();
                DateTime endTime = programme.getEndTime();

                scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality);
            }
            catch
            { return false; }

            return true;
        }
        public override bool ScheduleThisTime(Programme programme, Quality quality, DayType dayType,int keepnumRecordings)
        {
            try
            {
                DateTime startTime = programme.getStartTime();
                DateTime endTime = programme.getEndTime();
                
                // The day mask is chosen the same way as in ScheduleAnyTime: 127 for any day, or
                // the single flag of the start day.
                switch(dayType)
                {
                    case DayType.SheduleAnyDay:
                        scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality, keepnumRecordings, 127);
                    break;
                    case DayType.SheduleThisDay:
                        // For example, a Saturday start gives 2^6 = 64 = Day.Saturday.
                        int ThisDayOfWeek = (int)Math.Pow(2, (int)programme.getStartTime().DayOfWeek);
                        scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality, keepnumRecordings, ThisDayOfWeek);
                    break;
                    default:
                        return false;
                }
            }
            catch
            { return false; }

            return true;
        }        
        public override bool ScheduleThisTime(Programme programme, Quality quality, DayType dayType, int keepnumRecordings, ArrayList days)
        {
            try
            {
                DateTime startTime = programme.getStartTime();
                DateTime endTime = programme.getEndTime();
                switch (dayType)
                {
                    case DayType.SheduleSpecificDays:
                        // The days are combined by OR just as in the matching ScheduleAnyTime
                        // overload. Here they are sent with the programme's own start and end
                        // times.
                        Day DayOfWeeks = 0;
                        for (int idx = 0; idx < days.Count;idx++)
                        {
                            DayOfWeeks = DayOfWeeks | (Day)days[idx];
                        }
                        scheduleHelper.SheduleRecording(programme.getChannelOID(), startTime,
                                                        endTime, null, ScheduledRecording.REPEATING, Keep_All_Recordings, programme.getTitle(), (int)quality, keepnumRecordings, (int)DayOfWeeks);
                        break;
                    default:
                        return false;
                }
            }
            catch
            { return false; }

            return true;
        }        
    }
}
