/*
 * Marks a property that EntityHelper always leaves out of generated insert statements.
 */
using System;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NonDatabaseInsertableFieldAttribute : Attribute
    {
    }
}
