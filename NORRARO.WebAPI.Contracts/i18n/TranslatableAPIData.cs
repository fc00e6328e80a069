/*
 * Lets a response object replace marked string properties with localized text. Properties tagged
 * with TranslatableAttribute are looked up by a key made from the attribute's two values.
 * Translate then recurses into every public property whose type is itself TranslatableAPIData.
 * Both property lists come from reflection on the runtime type, so derived classes only need to
 * tag their properties.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NORRARO.WebAPI.Contracts.i18n
{
    public class TranslatableAPIData
    {
        /// <summary>
        /// Reflects over the runtime type, not this base class, so attributes declared on
        /// subclasses are found. The list is rebuilt on each access.
        /// </summary>
        [JsonIgnore]
        private IEnumerable<PropertyInfo> TranslatableProperties
        {
            get
            {
                return GetType().GetProperties().Where(prop => prop.IsDefined(typeof(TranslatableAttribute), false)).ToList();
            }
        }

        /// <summary>
        /// Matches only properties whose declared type is TranslatableAPIData or derives from it.
        /// Collections of such objects are not included.
        /// </summary>
        private IEnumerable<PropertyInfo> TranslatableChildren
        {
            get
            {
                return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => typeof(TranslatableAPIData).IsAssignableFrom(p.PropertyType));
            }
        }

        /// <summary>
        /// The key is ResourceKey, then "$", then IDKey. For example, resource "Store" with id
        /// "Title" gives "Store$Title". It returns null when the property is not tagged.
        /// </summary>
        private string GetTranslationKeyForProperty(MemberInfo prop)
        {
            TranslatableAttribute resourceAttribute = Attribute.GetCustomAttribute(prop, typeof(TranslatableAttribute)) as TranslatableAttribute;
            if (resourceAttribute == null) return null;
            return $"{resourceAttribute.ResourceKey}${resourceAttribute.IDKey}";
        }

        /// <summary>
        /// Each tagged property is set to the translated string, so tagged properties must be of
        /// type string. A null translation keeps the current value.
        /// </summary>
        public void Translate(ITranslationService service, string locale)
        {
            foreach (PropertyInfo translatableProperty in TranslatableProperties)
            {
                string resKey = GetTranslationKeyForProperty(translatableProperty);
                string translatedString = service.TranslateKey(resKey, locale);
                if (translatedString != null) translatableProperty.SetValue(this, translatedString);
            }

            // The child values are collected into an array before recursing. Null children are
            // skipped by the conditional call.
            TranslatableAPIData[] children = TranslatableChildren.Select(prop => prop.GetValue(this) as TranslatableAPIData).ToArray();

            foreach (TranslatableAPIData child in children)
            {
                child?.Translate(service, locale);
            }
        }
    }

    /// <summary>
    /// Applies only to properties. It marks the property for Translate and supplies the two parts
    /// of its lookup key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TranslatableAttribute : Attribute
    {
        public string ResourceKey { get; set; }
        public string IDKey { get; set; }
        public TranslatableAttribute(string resourceKey, string idKey)
        {
            ResourceKey = resourceKey;
            IDKey = idKey;
        }
    }
}
