/*
 * Keeps one shared, lazily created map from .NET types to AD type names, reached only through the
 * static Mapper property because the constructor is private.
 */
using System;
using System.Collections.Generic;

namespace LightLDAP {
    public class ADTypeMapper {
        private static ADTypeMapper mapper;
        private Dictionary<Type, string> typeMapper;
        public static ADTypeMapper Mapper {
            get {
                if (mapper == null) {
                    mapper = new ADTypeMapper();
                }
                return mapper;
            }
        }

        private ADTypeMapper() {
            typeMapper = new Dictionary<Type, string>();
        }


        /// <summary>
        /// A type that is already mapped keeps its first AD name; a second AddMapping for the same
        /// type is silently ignored.
        /// </summary>
        public void AddMapping(Type netType, string adType) {
            if (!typeMapper.ContainsKey(netType)) {
                typeMapper.Add(netType, adType);
            }
        }

        public void RemoveMapping(Type netType) {
            if (typeMapper.ContainsKey(netType)) {
                typeMapper.Remove(netType);
            }
        }

        public void Clear() {
            typeMapper.Clear();
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unmapped type, unlike AddMapping and RemoveMapping,
        /// which tolerate duplicate or absent keys.
        /// </summary>
        public string this[Type netType] { get { return typeMapper[netType]; } }

    }
}
