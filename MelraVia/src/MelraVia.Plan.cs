/*
 * Holds a tariff's reported fields, checks them for consistency against a current Unix time, and
 * derives a balance state and Russian display texts. Valid is the gate: the texts dereference
 * nullable fields with .Value, so they assume a plan that passed it. State classifies the balance,
 * and Summary, TraySummary and Advice pick their messages by it. Description and the static
 * formatters render volumes in decimal units and times in UTC+3.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;

namespace MelraVia
{
    sealed class Plan
    {
        internal enum Balance { Paused, Unlimited, Available, Reserved, Exhausted }
        public string Product { get; set; }
        public bool? Free { get; set; }
        public long? Speed { get; set; }
        public long? Bytes { get; set; }
        public long? Used { get; set; }
        public long? Left { get; set; }
        public long? Ends { get; set; }
        public bool? Metered { get; set; }
        public bool? Paused { get; set; }
        public long? Reserved { get; set; }
        public long? Reset { get; set; }
        public string Period { get; set; }

        /// <summary>
        /// at is in Unix seconds. 253402300799 is the largest second count
        /// DateTimeOffset.FromUnixTimeSeconds accepts, which keeps Ends and Reset formattable by
        /// Stamp. A free plan must be a daily metered net plan with Ends set to 0. A paid plan must
        /// end after at.
        /// </summary>
        internal bool Valid(long at)
        {
            if ((Product != "net" && Product != "bundle") || Free == null || Speed == null ||
                Speed < 1 || Speed > 1000 || Used == null || Used < 0 || Reserved == null || Reserved < 0 ||
                Paused == null || Metered == null || (Free == false && (Ends == null || Ends <= at ||
                Ends > 253402300799)) || (Free == true && (Product != "net" || Ends != 0 || Metered != true ||
                Period != "day"))) return false;
            // An unmetered plan must carry no period, reset or volume.
            if (Metered != true)
                return Period == "" && Reset == 0 && Bytes == 0 && Left == 0;
            // Left must equal the allowance minus usage minus reservation, floored at zero, and
            // must be zero while paused. Example: Bytes 10,000,000, Used 3,000,000 and Reserved
            // 2,000,000 give Left 5,000,000.
            if (Bytes == null || Bytes <= 0 || Reset == null || Reset <= at || Reset > 253402300799 ||
                Left != (Paused == true ? 0 : Math.Max(0, Math.Max(0, Bytes.Value - Used.Value) - Reserved.Value)))
                return false;
            try
            {
                // Reset must be the start of the next period in UTC+3: the next midnight, the next
                // Monday, or the first day of the next month.
                var at3 = DateTimeOffset.FromUnixTimeSeconds(at).ToOffset(TimeSpan.FromHours(3)).Date;
                DateTime expected;
                // For week, (DayOfWeek + 6) % 7 counts the days since Monday. On a Wednesday that
                // is 2, so the reset falls 5 days later; on a Monday it falls 7 days later.
                if (Period == "day") expected = at3.AddDays(1);
                else if (Period == "week") expected = at3.AddDays(7 - ((int)at3.DayOfWeek + 6) % 7);
                else if (Period == "month") expected = at3.AddDays(1 - at3.Day).AddMonths(1);
                else return false;
                return Reset == new DateTimeOffset(expected, TimeSpan.FromHours(3)).ToUnixTimeSeconds();
            }
            catch (ArgumentOutOfRangeException)
            {
                // Times outside the supported range, or date arithmetic that overflows, make the
                // plan invalid.
                return false;
            }
        }

        /// <summary>
        /// Left 0 with usage below the allowance means the remainder is held in reserve. Usage at
        /// or above the allowance means it is exhausted.
        /// </summary>
        internal Balance State => Paused == true ? Balance.Paused : Metered != true ? Balance.Unlimited :
            Left > 0 ? Balance.Available : Used >= Bytes ? Balance.Exhausted : Balance.Reserved;

        internal string Summary
        {
            get
            {
                if (State == Balance.Paused) return "Передача приостановлена";
                if (State == Balance.Reserved) return "Остаток временно в резерве";
                if (State == Balance.Exhausted) return "Лимит исчерпан";
                if (State == Balance.Unlimited) return "Без ограничения объёма";
                return "Осталось " + Compact(Left.Value);
            }
        }

        /// <summary>
        /// Uses shorter tray wording for the paused, reserved and unlimited states; the other
        /// states reuse Summary.
        /// </summary>
        internal string TraySummary
        {
            get
            {
                if (State == Balance.Paused) return "Тариф на паузе";
                if (State == Balance.Reserved) return "Остаток в резерве";
                if (State == Balance.Unlimited) return "Без лимита объёма";
                return Summary;
            }
        }

        internal string Advice
        {
            get
            {
                if (State == Balance.Paused) return "После снятия паузы нажмите «Обновить».";
                if (State == Balance.Reserved) return "Дождитесь завершения учёта и нажмите «Обновить».";
                // An exhausted paid plan whose paid time ends by the reset gets a renewal hint
                // instead of advice to wait for the reset.
                if (State == Balance.Exhausted && Free != true && Ends <= Reset)
                    return "К моменту сброса подписка закончится. Проверьте продление кнопкой «Обновить».";
                return State == Balance.Exhausted ? "После сброса лимита нажмите «Обновить»." : "";
            }
        }

        internal string Description
        {
            get
            {
                // A free plan shows no paid-until line.
                var paid = Free == true ? "" : "\nОплачено до " + Stamp(Ends.Value);
                var volume = "\nУчтено " + Volume(Used.Value) + "\nВ резерве " + Volume(Reserved.Value);
                if (Metered != true) return (Paused == true ? "Без ограничения объёма · сброса нет" :
                    "Сброса нет") + volume + paid;
                // Any period other than day or week is named as a month.
                var periodName = Period == "day" ? "сутки" : Period == "week" ? "неделю" : "месяц";
                // An exact figure is added for remainders of at least 1,000,000 bytes, where
                // Summary shows only a rounded one. A paused or zero remainder shows 0 B, and a
                // smaller remainder adds no line.
                var exact = Paused != true && Left != 0 && Left >= 1000000 ? "Точный остаток " +
                    Exact(Left.Value) + "\n" : Paused == true ? "На время паузы доступно 0 Б\n" :
                    Left == 0 ? "Осталось 0 Б\n" : "";
                return exact + (Product == "bundle" ? "Общий лимит за " : "Лимит за ") + periodName + " — " +
                    Volume(Bytes.Value) + volume + "\nСброс " + Stamp(Reset.Value) + paid;
            }
        }

        internal string Name => Product == "bundle" ? "Два в одном" : Free == true ? "Бесплатный тариф" : "ГудСеть";
        /// <summary>
        /// A time within 3 hours of DateTimeOffset.MaxValue is printed in UTC, because shifting it
        /// to UTC+3 would overflow.
        /// </summary>
        internal static string Stamp(long seconds)
        {
            var value = DateTimeOffset.FromUnixTimeSeconds(seconds);
            var offset = TimeSpan.FromHours(3);
            return value > DateTimeOffset.MaxValue - offset ? value.ToString(
                "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " UTC" : value.ToOffset(offset)
                .ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " МСК";
        }
        static string Exact(long bytes) => bytes.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) + " Б";
        /// <summary>
        /// Marks the value as approximate when the truncation in Size drops nonzero bytes.
        /// </summary>
        static string Compact(long bytes)
        {
            var unit = bytes >= 1000000000 ? 100000 : 100;
            var approximate = bytes < 1000000 || bytes % unit == 0 ? "" : "≈";
            return approximate + Size(bytes);
        }
        /// <summary>
        /// A volume of 1,000,000 bytes or more shows the rounded and exact forms together.
        /// </summary>
        static string Volume(long bytes) => bytes >= 1000000 ? Compact(bytes) + " (" + Exact(bytes) + ")" :
            Size(bytes);
        /// <summary>
        /// Below 1,000,000 bytes, prints the exact byte count. Otherwise it truncates to 100-byte
        /// or 100,000-byte units and shows up to four decimals of MB or GB. Example: 1,234,567
        /// becomes 12345 units and prints as 1,2345 MB, and Compact adds ≈ because 67 bytes were
        /// dropped.
        /// </summary>
        internal static string Size(long bytes)
        {
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            if (bytes < 1000000)
                return bytes.ToString("N0", culture) + " Б";
            var giga = bytes >= 1000000000;
            var unit = giga ? 100000 : 100;
            var rounded = bytes / unit;
            var value = rounded / 10000m;
            return value.ToString("#,0.####", culture) + (giga ? " ГБ" : " МБ");
        }
    }
}
