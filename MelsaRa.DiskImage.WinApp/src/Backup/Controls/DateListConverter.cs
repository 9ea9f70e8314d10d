/*
 * Translates between the scheduler's integer selections and the checkbox lists shown in
 * drop-downs. The static Get* methods read a ComboBox of CheckBox items and skip its first item.
 * They turn each checked box into a number: months and weekdays by their position, days by their
 * zero-based tag plus one, and weeks by their label text. An instance wraps such a number list
 * with its kind, so a view can ask whether a value is selected, fetch its label, or test
 * AllSelected. The [Flags] enums give each weekday, month and week its own bit, with an All member
 * holding every bit.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using CommonRes = MelsaRa.DiskImage.Resources.Properties.Scheduling;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls
{
    public class DateListConverter
    {
        /// <summary>
        /// Selects which index list AllSelected checks against the work list.
        /// </summary>
        public enum DateListEnum : int { Months = 0, EveryWeek = 1, WeekDays = 2, Days = 3 }

        public static string SelectAll = CommonRes.SelectAll;
        /// <summary>
        /// Compared against checkbox Tag text in GetDaysOfMonth to spot the last-day box; GetWeeks
        /// compares against CommonRes.Last, the same resource as LastWeek.
        /// </summary>
        public static string LastDay = CommonRes.LastDay;
        public static string LastWeek = CommonRes.Last;

        /// <summary>
        /// Label lists are zero-based, so Months[0] is the January label, while the stored month
        /// numbers start at 1.
        /// </summary>
        public static List<string> Months = new List<string>
        {
            CommonRes.January, CommonRes.February, CommonRes.March, CommonRes.April,
            CommonRes.May, CommonRes.June, CommonRes.July, CommonRes.August,
            CommonRes.September, CommonRes.October, CommonRes.November, CommonRes.December
        };

        public static List<string> WeekDays = new List<string>
        {
            CommonRes.WeekDay_Monday, CommonRes.WeekDay_Tuesday, CommonRes.WeekDay_Wednesday, 
            CommonRes.WeekDay_Thursday, CommonRes.WeekDay_Friday, CommonRes.WeekDay_Saturday, 
            CommonRes.WeekDay_Sunday
        };

        public static List<string> EveryWeek = new List<string>
        {
            CommonRes.First, CommonRes.Second, CommonRes.Third, CommonRes.Fourth
        };

        /// <summary>
        /// The index lists hold the 1-based numbers that the Get* readers produce and that
        /// AllSelected expects to find.
        /// </summary>
        public static List<int> WeekDaysIndex = new List<int>
        {
            1, 2, 3, 4, 5, 6, 7 
        };

        public static List<int> MonthsIndex = new List<int>
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12
        };

        public static List<int> DaysIndex = new List<int>
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22,
            23, 24, 25, 26, 27, 28, 29, 30, 31
        };

        public static List<int> EveryWeekIndex = new List<int>
        {
            1, 2, 3, 4
        };

        /// <summary>
        /// Marks the month's last day and sits one past 31, so it never equals a calendar day;
        /// GetDaysOfMonth stores it for the LastDay box.
        /// </summary>
        public static int LastDayIndex = 32;
        /// <summary>
        /// Marks the last week and sits one past the four ordinal weeks; GetWeeks stores 5 for the
        /// Last tag.
        /// </summary>
        public static int LastWeekIndex = 5;

        /// <summary>
        /// Held by reference, so later changes the caller makes to the list are seen by every
        /// query; when it is null, the Is*Selected queries return false through their catch.
        /// </summary>
        private List<int> WorkList;
        private DateListEnum DateListType;

        /// <summary>
        /// Looks up the label by zero-based position, so 0 gives the Monday label; a value outside
        /// 0–6 hits the catch and yields an empty string.
        /// </summary>
        public string GetWeekDayText(int weekDay)
        {
            try
            {
                return WeekDays[weekDay];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Applies no offset, so the caller must pass the numbering that was stored, which is 1–7
        /// when the list came from GetWeekDays.
        /// </summary>
        public bool IsWeekDaySelected(int weekDay)
        {
            try
            {
                return WorkList.Contains(weekDay);
            }
            catch
            {
                return false;
            }
        }

        public string GetMonthText(int month)
        {
            try
            {
                return Months[month];
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool IsMonthSelected(int month)
        {
            try
            {
                return WorkList.Contains(month);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the label arithmetically rather than from a list: position 0 gives "1" and
        /// position 30 gives "31".
        /// </summary>
        public string GetDayText(int day)
        {
            try
            {
                // day + 1 because day list of 31 days = 0-30
                int tmp = day + 1;
                return tmp.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool IsDaySelected(int day)
        {
            try
            {
                return WorkList.Contains(day);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Positions 0–3 give the four ordinal labels; the last week has no slot in this list, so 4
        /// returns an empty string.
        /// </summary>
        public string GetEveryWeekText(int week)
        {
            try
            {
                return EveryWeek[week];
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool IsEveryWeekSelected(int week)
        {
            try
            {
                return WorkList.Contains(week);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when every number of the current kind is in the work list; extra values do not
        /// matter. Days also needs LastDayIndex 32 and EveryWeek needs LastWeekIndex 5, so all 31
        /// days checked without the last-day box still gives false.
        /// </summary>
        public bool AllSelected
        {
            get
            {
                if(DateListType == DateListEnum.WeekDays)
                {
                    foreach(var index in WeekDaysIndex)
                    {
                        if(!WorkList.Contains(index))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                if(DateListType == DateListEnum.Months)
                {
                    foreach(var index in MonthsIndex)
                    {
                        if (!WorkList.Contains(index))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                if (DateListType == DateListEnum.Days)
                {
                    foreach (var index in DaysIndex)
                    {
                        if (!WorkList.Contains(index))
                        {
                            return false;
                        }
                    }

                    if(!WorkList.Contains(LastDayIndex))
                    {
                        return false;
                    }

                    return true;
                }

                if (DateListType == DateListEnum.EveryWeek)
                {
                    foreach (var index in EveryWeekIndex)
                    {
                        if (!WorkList.Contains(index))
                        {
                            return false;
                        }
                    }

                    if (!WorkList.Contains(LastWeekIndex))
                    {
                        return false;
                    }

                    return true;
                }

                // Reached only for a type value outside the four named members.
                return false;
            } 
        }

        public DateListConverter(List<int> workList, DateListEnum dateListType)
        {
            // Stores the list as given, not a copy.
            WorkList = workList;
            DateListType = dateListType;
        }

        public static List<int> GetDaysOfMonth(ComboBox comboBox)
        {
            List<int> theList = new List<int>();

            // Item 0 is never read, and every other item must be a CheckBox or the cast throws.
            for (int index = 1; index < comboBox.Items.Count; index++)
            {
                if (((System.Windows.Controls.CheckBox)comboBox.Items[index]).IsChecked == true)
                {
                    // The last-day box is matched by its label text before any parse, so its tag
                    // need not be numeric.
                    if (((System.Windows.Controls.CheckBox)comboBox.Items[index]).Tag.ToString() == LastDay)
                    {
                        theList.Add(LastDayIndex);
                    }
                    else
                    {
                        var tag = ((System.Windows.Controls.CheckBox)comboBox.Items[index]).Tag?.ToString();
                        if (!string.IsNullOrEmpty(tag) && int.TryParse(tag, out var dayNumber))
                        {
                            // Tags are zero-based day positions, so a tag of "0" stores 1 and a
                            // tag of "30" stores 31.
                            theList.Add(dayNumber + 1);
                        }
                        else
                        {
                            // An unparsable tag is logged and dropped, so the result simply lacks
                            // that day instead of failing.
                            Internals.Log?.Debug($"DateListConverter: Failed to parse day value from checkbox tag (value='{tag}', index={index})");
                        }
                    }
                }
            }

            return theList;
        }

        public static List<int> GetMonthsOfYear(ComboBox comboBox)
        {
            List<int> theList = new List<int>();

            for (int index = 1; index < comboBox.Items.Count; index++)
            {
                if (((System.Windows.Controls.CheckBox)comboBox.Items[index]).IsChecked == true)
                {
                    // The item position is the month number, so the items after the first must be
                    // in calendar order: item 1 stores 1 (January) and item 12 stores 12.
                    theList.Add(index);
                }
            }

            return theList;
        }

        public static List<int> GetWeeks(ComboBox comboBox)
        {
            List<int> theList = new List<int>();

            for (int index = 1; index < comboBox.Items.Count; index++)
            {
                if (((System.Windows.Controls.CheckBox)comboBox.Items[index]).IsChecked == true)
                {
                    var value = ((System.Windows.Controls.CheckBox)comboBox.Items[index]).Tag.ToString();

                    // Matches by localized label text, so tags must hold exactly these resource
                    // strings, and a tag matching none of them adds nothing. Last stores 5, the
                    // same value as LastWeekIndex.
                    if (value == CommonRes.First)
                    {
                        theList.Add(1);
                    }
                    else if (value == CommonRes.Second)
                    {
                        theList.Add(2);
                    }
                    else if (value == CommonRes.Third)
                    {
                        theList.Add(3);
                    }
                    else if (value == CommonRes.Fourth)
                    {
                        theList.Add(4);
                    }
                    else if (value == CommonRes.Last)
                    {
                        theList.Add(5);
                    }
                }
            }

            return theList;
        }

        public static List<int> GetWeekDays(ComboBox comboBox)
        {
            List<int> theList = new List<int>();

            for (int index = 1; index < comboBox.Items.Count; index++)
            {
                if (((System.Windows.Controls.CheckBox)comboBox.Items[index]).IsChecked == true)
                {
                    if (((System.Windows.Controls.CheckBox)comboBox.Items[index]).IsChecked == true)
                    {
                        // As with months, the position is the stored number, so item 1 gives 1 and
                        // item 7 gives 7.
                        theList.Add(index);
                    }
                }
            }

            return theList;
        }

        /// <summary>
        /// Each day is one bit, so a set of days is an OR of members; AllDays, 127, is all seven
        /// bits (1+2+…+64).
        /// </summary>
        [Flags]
        public enum DaysOfTheWeek : short
        {
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 16,
            Friday = 32,
            Saturday = 64,
            AllDays = 127
        }

        [Flags]
        public enum MonthsOfTheYear : short
        {
            January = 1,
            February = 2,
            March = 4,
            April = 8,
            May = 16,
            June = 32,
            July = 64,
            August = 128,
            September = 256,
            October = 512,
            November = 1024,
            December = 2048,
            /// <summary>
            /// AllMonths, 4095, is the twelve month bits ORed together (2^12 − 1).
            /// </summary>
            AllMonths = 4095
        }

        [Flags]
        public enum WhichWeek : short
        {
            FirstWeek = 1,
            SecondWeek = 2,
            ThirdWeek = 4,
            FourthWeek = 8,
            LastWeek = 16,
            /// <summary>
            /// AllWeeks, 31, is the five week bits together, LastWeek included.
            /// </summary>
            AllWeeks = 31
        }
    }
}
