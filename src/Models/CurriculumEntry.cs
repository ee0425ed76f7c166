/*
 * Holds one curriculum line's weekly unit counts, coefficient and rattrapage flag, derives totals
 * from them, and formats a one-line summary.
 */
namespace Zensalix.Models
{
    public class CurriculumEntry
    {
        public int NbCr { get; set; }
        public int NbTd { get; set; }
        public int NbTp { get; set; }
        public int Coef { get; set; } = 1;
        public bool HasRattrapage { get; set; }

        public int ScheduleUnits => NbCr + NbTd + NbTp;

        /// <summary>
        /// A rattrapage adds exactly one unit: for example, 2 Cr, 1 Td and 0 Tp with rattrapage
        /// gives 4.
        /// </summary>
        public int TotalWithRattrapage => ScheduleUnits + (HasRattrapage ? 1 : 0);

        public bool IsActive => ScheduleUnits > 0 || HasRattrapage;

        public string SummaryText()
        {
            var coef = "درس:" + NbCr + " | TD:" + NbTd + " | TP:" + NbTp;
            if (HasRattrapage) coef += " | استدراك";
            coef += " | معامل:" + Coef;
            return coef;
        }
    }
}
