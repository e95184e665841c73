namespace Unbroken.ValtaLor.Data;

/// <summary>
/// Reads one property of target, boxed; built as a DynamicMethod in DataMemberDetails.cs.
/// </summary>
internal delegate object MemberGetter(object target);

/// <summary>
/// Writes value to one property of target; built as a DynamicMethod in DataMemberDetails.cs.
/// </summary>
internal delegate void MemberSetter(object target, object value);
