/*
 * Keeps statistic groups in the order they were added, without checking for null or duplicates,
 * and exposes them as a read-only view of the live list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Velnovio.Network
{
    public class StatisticList
    {
        private List<StatisticGroup> _statisticGroups = new List<StatisticGroup>();

        public ReadOnlyCollection<StatisticGroup> StatisticGroups { get { return _statisticGroups.AsReadOnly(); } }

        public void AddStatisticGroup(StatisticGroup statisticGroup)
        {
            _statisticGroups.Add(statisticGroup);
        }
    }
}
