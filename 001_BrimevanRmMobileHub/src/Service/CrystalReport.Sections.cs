/*
 * Reads and changes properties of sections and text objects in the report held in _report, through
 * late-bound dynamic calls. Each section method gets the Sections collection, looks up one section
 * by name, reads or sets one property, and then releases the section and the collection in a
 * finally block, so both are released even when a call throws.
 */
using System;

namespace Brimevan.Rm.MobileHub.Service
{
    public sealed partial class CrystalReport : ICrystalReport, IDisposable
    {
        public int SectionBackColor(string section)
        {
            dynamic sections = null, sectionObj = null;

            try
            {
                sections = _report.Sections;
                sectionObj = sections.Item(section);
                return (int)sectionObj.BackColor;
            }
            finally
            {
                Release(sectionObj);
                Release(sections);
            }
        }

        public void SetSectionBackColor(string section, int color)
        {
            dynamic sections = null, sectionObj = null;

            try
            {
                sections = _report.Sections;
                sectionObj = sections.Item(section);
                sectionObj.BackColor = color;
            }
            finally
            {
                Release(sectionObj);
                Release(sections);
            }
        }

        public void CopySectionBackColor(string fromSection, string toSection)
        {
            // Runs two full lookup-and-release cycles, reading the source color before writing it
            // to the target.
            SetSectionBackColor(toSection, SectionBackColor(fromSection));
        }

        public void SuppressSection(string section, bool suppress = true)
        {
            dynamic sections = null, sectionObj = null;

            try
            {
                sections = _report.Sections;
                sectionObj = sections.Item(section);
                sectionObj.Suppress = suppress;
            }
            finally
            {
                Release(sectionObj);
                Release(sections);
            }
        }

        public bool SetText(string objectName, string text)
        {
            foreach (dynamic obj in ObjectsOf(_report))
            {
                // Only objects whose Kind equals TextObject are checked, and names are compared
                // ignoring case and surrounding spaces, so " Title " matches "title".
                if ((int)obj.Kind == TextObject &&
                    string.Equals(((string)obj.Name).Trim(), objectName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    obj.SetText(text);
                    // Stops at the first match, so later objects with the same name keep their
                    // text; false means no object matched.
                    return true;
                }
            }

            return false;
        }
    }
}
