/*
 * Turns one BroadcastSchedule into two fixed strings, both built once in the constructor: a
 * one-line list label and a multi-line details text. ScheduleType 0 is shown as a one-time date
 * and time, and any other value as a weekly repeat whose days come from the bitmask decoded by
 * FormatDays. Both builders share that day decoding and the hh:mm time format, so the label and
 * the details stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BroadcastClient.Models;

namespace BroadcastClient.ViewModels
{
    public sealed class ScheduleViewModel
    {
        /// <summary>
        /// Display and Details are computed only here, so later changes to the schedule object do
        /// not show until a new view model is built.
        /// </summary>
        public ScheduleViewModel(BroadcastSchedule schedule)
        {
            Schedule = schedule;
            Display = BuildDisplay(schedule);
            Details = BuildDetails(schedule);
        }

        public BroadcastSchedule Schedule { get; }

        public string Display { get; }

        public string Details { get; }

        private static string BuildDisplay(BroadcastSchedule schedule)
        {
            if (schedule.ScheduleType == 0)
            {
                var date = schedule.ScheduledDate?.ToString("yyyy-MM-dd") ?? "(no date)";
                var time = schedule.ScheduledTime.ToString(@"hh\:mm");
                // Trim drops the trailing space left when Title is empty or null.
                return $"[{schedule.ScheduleId}] {date} {time} - {schedule.Title}".Trim();
            }

            var days = FormatDays(schedule.DaysOfWeekMask);
            // The every-day label for mask 127 is shown bare, while other day lists are wrapped as
            // weekly, e.g. "매주(월, 수)".
            var repeatLabel = days == "매일" ? days : $"매주({days})";
            var repeatTime = schedule.ScheduledTime.ToString(@"hh\:mm");
            return $"[{schedule.ScheduleId}] {repeatLabel} {repeatTime} - {schedule.Title}".Trim();
        }

        private static string BuildDetails(BroadcastSchedule schedule)
        {
            var lines = new List<string>
            {
                $"제목: {schedule.Title}"
            };

            if (schedule.ScheduleType == 0)
            {
                var date = schedule.ScheduledDate?.ToString("yyyy-MM-dd") ?? "-";
                var time = schedule.ScheduledTime.ToString(@"hh\:mm");
                lines.Add($"유형: 1회 ({date} {time})".Trim());
            }
            else
            {
                var days = FormatDays(schedule.DaysOfWeekMask);
                var time = schedule.ScheduledTime.ToString(@"hh\:mm");
                lines.Add($"유형: 매주 ({days} {time})".Trim());
            }

            lines.Add($"음성: {schedule.VoiceType}");
            // The 0.## format keeps up to two decimals and drops trailing zeros, so 1.50 shows as
            // 1.5 and 1.0 as 1.
            lines.Add($"속도: {schedule.Speed:0.##}");
            lines.Add($"피치: {schedule.Pitch:0.##}");
            lines.Add($"볼륨: {schedule.Volume}%");
            // The empty entry becomes a blank line between the settings and the TTS text.
            lines.Add(string.Empty);
            lines.Add("TTS 내용");
            lines.Add(schedule.TtsContent);

            return string.Join(Environment.NewLine, lines);
        }

        private static string FormatDays(byte? mask)
        {
            // Bit 0 is Monday up through bit 6 for Sunday; a null or zero mask gives the none
            // label.
            if (!mask.HasValue || mask.Value == 0)
            {
                return "없음";
            }

            const int everyDay = 127;

            if (mask.Value == everyDay)
            {
                return "매일";
            }

            var names = new[] { "월", "화", "수", "목", "금", "토", "일" };
            var values = new List<string>();
            for (var i = 0; i < 7; i++)
            {
                // Mask 5 (binary 101) sets bits 0 and 2, which yields "월, 수".
                if ((mask.Value & (1 << i)) != 0)
                {
                    values.Add(names[i]);
                }
            }

            // A mask with only bits above bit 6, such as 128, matches no day and falls back to the
            // none label.
            return values.Count == 0 ? "없음" : string.Join(", ", values);
        }
    }
}
