/*
 * Builds fast property accessors by emitting IL into dynamic methods, so a property can be read or
 * written through object-typed delegates that call its accessor directly. PropertyDetails groups a
 * property with its export setting and those two delegates.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Unbroken.ValtaLor.Data;

internal class PropertyDetails
{
    internal PropertyInfo PropertyInfo { get; set; } = null!;
    internal DataTableExport DataTableExport { get; set; } = null!;
    internal MemberSetter SetterDelegate { get; set; } = null!;
    internal MemberGetter GetterDelegate { get; set; } = null!;
}

internal static class PropertyInfoExtensions
{
    internal static MemberSetter DelegateForSetPropertyValue(this PropertyInfo propInfo)
    {
        // The dynamic method is attached to the declaring type with visibility checks skipped and
        // takes (instance, value). It throws InvalidOperationException when the property has no
        // declaring type or no public set accessor, because parameterless GetSetMethod returns
        // only a public one.
        DynamicMethod dm = new DynamicMethod("setter", MethodAttributes.Public | MethodAttributes.Static, CallingConventions.Standard, null, new[] { typeof(object), typeof(object) }, propInfo.DeclaringType ?? throw new InvalidOperationException(), true);
        ILGenerator il = dm.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, propInfo.DeclaringType);
        il.Emit(OpCodes.Ldarg_1);

        // An object-typed property takes the argument as is. Otherwise a value type such as int is
        // unboxed, so a boxed long or null fails when the delegate is called, and a reference type
        // is cast-checked.
        if (propInfo.PropertyType != typeof(object))
        {
            il.Emit(propInfo.PropertyType.IsValueType
                ? OpCodes.Unbox_Any
                : OpCodes.Castclass, propInfo.PropertyType);
        }

        il.Emit(OpCodes.Callvirt, propInfo.GetSetMethod() ?? throw new InvalidOperationException());
        il.Emit(OpCodes.Ret);
        return (MemberSetter)dm.CreateDelegate(typeof(MemberSetter));
    }

    internal static MemberGetter DelegateForGetPropertyValue(this PropertyInfo propInfo)
    {
        DynamicMethod dm = new DynamicMethod("getter", MethodAttributes.Public | MethodAttributes.Static, CallingConventions.Standard, typeof(object), new[] { typeof(object) }, propInfo.DeclaringType ?? throw new InvalidOperationException(), true);
        ILGenerator il = dm.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, propInfo.DeclaringType);
        il.Emit(OpCodes.Callvirt, propInfo.GetGetMethod() ?? throw new InvalidOperationException());

        // Value-type results are boxed so the delegate can return object: an int 5 comes back as a
        // boxed 5, while reference results pass through unchanged.
        if (propInfo.PropertyType.IsValueType)
        {
            il.Emit(OpCodes.Box, propInfo.PropertyType);
        }

        il.Emit(OpCodes.Ret);
        return (MemberGetter)dm.CreateDelegate(typeof(MemberGetter));
    }
}
