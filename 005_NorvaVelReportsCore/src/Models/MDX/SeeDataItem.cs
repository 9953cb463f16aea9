/*
 * Holds column groups as ColGroup trees and row groups and cell data as string lists; each
 * property passes straight through to its private field, returning the stored list itself, which
 * is null until set.
 */
using System;
using System.Collections.Generic;

namespace NorvaVel.Reports.Core.Models.MDX
{
    public class SeeDataItem
    {
        private List<ColGroup> m_ColGroups;
        private List<String> m_RowGroups;
        private List<String> m_CellData;
        public List<ColGroup> ColGroups
        {
            get { return m_ColGroups; }
            set { m_ColGroups = value; }
        }
        public List<String> RowGroups
        {
            get { return m_RowGroups; }
            set { m_RowGroups = value; }
        }
        public List<String> CellData
        {
            get { return m_CellData; }
            set { m_CellData = value; }
        }
    }
}
