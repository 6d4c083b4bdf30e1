/*
 * Serves anonymous endpoints that turn an enum, chosen by name, into a list of display text and
 * value pairs, such as for dropdown lists. Both actions look up the name through the registered
 * IMetadataTypeService instances. They read the enum's public static fields and use a field's
 * DescriptionAttribute text, or its name when it has none. The actions differ only in returning
 * the value as a string or as an int. An unknown name returns null.
 */
using AgileLabs.AspNet.ComponentModels;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IxvaVel.ApiDocs;
using IxvaVel.AspNet;
using IxvaVel.WorkContexts;

namespace IxvaVel.GlobalWebApis
{
    [Route("api/metadata")]
    [ApiController]
    [ApiExplorerSettings(GroupName = ControllerGroupNames.WebApi)]
    [ApiVersion("1.0")]
    [AllowAnonymous]
    public class MetadataController : MeldeZoControllerBase
    {
        /// <summary>
        /// 枚举值表示是字符型
        /// </summary>
        /// <param name="enumTypeName"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("enum/string_value/{enumTypeName}")]
        public async Task<List<DisplayTextStringValuePair>> EnumStringValueDisplayTextGet(string enumTypeName)
        {
            var enumType = GetEnumType(enumTypeName);
            if (enumType == null)
            {
                return null;
            }
            // An enum's public static fields are its named members, so the value__ instance field
            // is left out.
            var enumFields = enumType.GetFields(BindingFlags.Static |
                                                    BindingFlags.Public |
                                                    BindingFlags.FlattenHierarchy);

            var result = enumFields.Select(item =>
            {
                var desc = item.GetCustomAttribute<DescriptionAttribute>();
                // Unboxing to int requires the enum's underlying type to be int.
                var val = (int)item.GetValue(null);
                // For example, Active = 1 with [Description("启用")] yields DisplayText "启用", Value
                // "1". Without the attribute it yields "Active".
                var descText = desc == null ? Enum.GetName(enumType, val) : desc.Description;
                return new DisplayTextStringValuePair() { DisplayText = descText, Value = val.ToString() };
            }).ToList();

            // This is the only await in the method, so the async action completes synchronously.
            await Task.CompletedTask;
            return result;
        }

        /// <summary>
        /// 获取状态的下拉选择列表
        /// </summary>
        /// <param name="enumTypeName"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("enum/number_value/{enumTypeName}")]
        public async Task<List<DisplayTextNumberValuePair>> EnumNumberValueDisplayTextGet(string enumTypeName)
        {
            var enumType = GetEnumType(enumTypeName);

            if (enumType == null)
            {
                return null;
            }

            var enumFields = enumType.GetFields(BindingFlags.Static |
                                                    BindingFlags.Public |
                                                    BindingFlags.FlattenHierarchy);

            var result = enumFields.Select(item =>
            {
                var desc = item.GetCustomAttribute<DescriptionAttribute>();
                var val = (int)item.GetValue(null);
                var descText = desc == null ? Enum.GetName(enumType, val) : desc.Description;
                return new DisplayTextNumberValuePair() { DisplayText = descText, Value = val };
            }).ToList();

            await Task.CompletedTask;
            return result;
        }

        private Type GetEnumType(string enumTypeName)
        {
            var services = WorkContext.ResolveAll<IMetadataTypeService>();
            if (services == null)
            {
                return null;
            }
            // The services are asked in resolution order, and the first non-null type wins. If no
            // service knows the name, the result is null.
            return services.Select(s => s.GetEnumType(enumTypeName)).Where(i => i != null).FirstOrDefault();
        }
    }
}
