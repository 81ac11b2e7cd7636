/*
 * Holds distinct integer row ids in first-added order: the dictionary gives fast membership
 * checks, the list keeps order and indexing, and Add writes to both only for a new id, so they
 * stay in step.
 */
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Database
{
	//Represents an un-ordered, un-sorted list of Database Ids
	public class IdCollection : IEnumerable<int>
	{
		private readonly Dictionary<int, int> m_dict = new Dictionary<int, int>();
		private readonly List<int> m_list = new List<int>();

		public int Count => m_list.Count;
		public int this[int index] => m_list[index];

		public void Add(int rowId)
		{
			// A repeated id is ignored, so Count counts distinct ids.
			if (!m_dict.ContainsKey(rowId))
			{
				m_dict.Add(rowId, 0);
				m_list.Add(rowId);
			}
		}

		public bool Contains(int rowId)
		{
			return m_dict.ContainsKey(rowId);
		}

		public List<int> ToList()
		{
			// Returns a copy, so callers cannot change the collection.
			var list = new List<int>(m_list);
			return list;
		}

		internal void AddRange(IdCollection ids)
		{
			if (ids == null)
				return;
			foreach (var id in ids)
			{
				Add(id);
			}
		}

		#region Implementation of IEnumerable
		public IEnumerator<int> GetEnumerator()
		{
			return m_list.GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_list.GetEnumerator();
		}
		#endregion Implementation of IEnumerable
	}
}
