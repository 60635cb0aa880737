/*
 * Marks a property that EntityHelper omits when the given version parses to 11 or less.
 */
using System;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PreTwelveVersionFieldAttribute : Attribute
    {
    }
}
