/*
 * Holds one group's name, its short id and name/value pairs of statistics in the order they were
 * added. Names are not checked, so one name can appear more than once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Velnovio.Network
{
    /// <summary>
    /// Named statistics of one part of the server, kept in the order they were added.
    /// </summary>
    public class StatisticGroup
    {
        private string _name;
        private short _groupId;
        private List<KeyValuePair<string, string>> _statistics = new List<KeyValuePair<string, string>>();

        public string Name { get { return _name; } set { _name = value; } }

        public short GroupId { get { return _groupId; } }

        /// <summary>
        /// Each read wraps the live list, so a view taken earlier still shows statistics added
        /// after it.
        /// </summary>
        public ReadOnlyCollection<KeyValuePair<string, string>> Statistics { get { return _statistics.AsReadOnly(); } }

        public StatisticGroup(string name, short groupId)
        {
            _name = name;
            _groupId = groupId;
        }

        public void AddStatistic(string name, string value)
        {
            _statistics.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
