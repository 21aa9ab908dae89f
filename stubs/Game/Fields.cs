// Stand-in for the game: an object's own field values in its saved data. When an object's data says "HasFields" and
// "HasFields" + a component's type name, that component's public fields are set from the data ("Type.m_field") as its
// instance wakes, as the game does for an object made with other values than its prefab's.
using System.Reflection;
using UnityEngine;

public partial class ZNetView
{
    internal void LoadFields()
    {
        if (m_zdo == null || !m_zdo.GetBool("HasFields")) return;
        foreach (var component in GetComponents<Component>())
        {
            var type = component.GetType();
            if (!m_zdo.GetBool("HasFields" + type.Name)) continue;
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string key = type.Name + "." + field.Name;
                object value = field.GetValue(component);
                if (field.FieldType == typeof(string)) field.SetValue(component, m_zdo.GetString(key, (string)value));
                else if (field.FieldType == typeof(float)) field.SetValue(component, m_zdo.GetFloat(key, (float)value));
                else if (field.FieldType == typeof(int)) field.SetValue(component, m_zdo.GetInt(key, (int)value));
                else if (field.FieldType == typeof(bool)) field.SetValue(component, m_zdo.GetBool(key, (bool)value));
            }
        }
    }
}
