/*
 * Turns a list of key/operator/value filters into predicates and tests a metadata list against
 * them, requiring every predicate to pass. Equal and NotEqual compare strings exactly, the four
 * ordering operators compare parsed decimals, and Contains tests for a substring. An unknown
 * operator makes the constructor throw ArgumentOutOfRangeException.
 */
using System;using System.Collections.Generic;using Quanedex.ApplicationManagement.Ipc;namespace Quanedex.ApplicationManagement.Verctl{public class MetadataFilter{readonly List<Filter> _filters=new List<Filter>();public MetadataFilter(List<ValueFilterType>? filters){if(filters!=null){foreach(ValueFilterType filter in filters){switch(filter.Operator){case ValueFilterOperatorType.Equal:_filters.Add(new Filter(filter.Key,val=>{return val==filter.Value;}));break;case ValueFilterOperatorType.NotEqual:_filters.Add(new Filter(filter.Key,val=>{return val!=filter.Value;}));break;case ValueFilterOperatorType.GreaterThan:_filters.Add(new Filter(filter.Key,val=>{return DecimalCompare(val,filter.Value,(x,y)=>x>y);}));break;case ValueFilterOperatorType.GreaterThanOrEqual:_filters.Add(new Filter(filter.Key,val=>{return DecimalCompare(val,filter.Value,(x,y)=>x>=y);}));break;case ValueFilterOperatorType.LessThan:_filters.Add(new Filter(filter.Key,val=>{return DecimalCompare(val,filter.Value,(x,y)=>x<y);}));break;case ValueFilterOperatorType.LessThanOrEqual:_filters.Add(new Filter(filter.Key,val=>{return DecimalCompare(val,filter.Value,(x,y)=>x<=y);}));break;case ValueFilterOperatorType.Contains:_filters.Add(new Filter(filter.Key,val=>{return val!=null&&filter.Value!=null&&val.Contains(filter.Value);}));break;default:throw new ArgumentOutOfRangeException();}}}}
/// <summary>
/// With no filters, everything is included, even null metadata.
/// </summary>
public bool Includes(List<MetadataType>? metadata){if(_filters.Count==0){return true;}
// When a key appears more than once, the last value wins.
Dictionary<string,string?> metadataDictionary=new Dictionary<string,string?>();if(metadata!=null){foreach(MetadataType entry in metadata){metadataDictionary[entry.Key]=entry.Value;}}
// A missing key is tested as null. A filter Channel NotEqual "beta" therefore includes metadata
// that has no Channel entry, and Equal with a null value matches that absence.
foreach(Filter filter in _filters){if(!metadataDictionary.TryGetValue(filter.Key,out string? val)){val=null;}
if(!filter.Func(val)){return false;}}
return true;}
/// <summary>
/// A null or non-numeric value on either side fails every ordering comparison, including
/// NotEqual-style expectations. Parsing uses the invariant culture, so "1.5" reads the same in
/// every locale.
/// </summary>
static bool DecimalCompare(string? val1,string? val2,Func<decimal,decimal,bool> comparer){if(val1==null||val2==null){return false;}
// Comparing numerically makes "10" greater than "9", which string order would not.
// NumberStyles.Number allows a sign and thousands separators but not exponents.
if(!decimal.TryParse(val1,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out decimal value1)||!decimal.TryParse(val2,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out decimal value2)){return false;}
return comparer(value1,value2);}
/// <summary>
/// Pairs a metadata key with the predicate built for it; each predicate captures its own loop
/// variable filter.
/// </summary>
struct Filter{public readonly string Key;public readonly FilterFunc Func;public Filter(string key,FilterFunc func){Key=key;Func=func;}}
delegate bool FilterFunc(string? value);}}
