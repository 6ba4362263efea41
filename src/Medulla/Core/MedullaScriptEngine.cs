/*
 * Parses one-line text commands against a static registry of named IO objects and carries them out
 * by reflection. ExecuteCommand cuts off the first token at the first space, dot or equals sign
 * and passes the rest to PerformAction. PerformAction either assigns a method result to a name,
 * reads or writes a public field or property, or calls a method. Calls go through InvokeExpr,
 * which picks a method by name and argument count and converts string tokens into typed arguments.
 * Assigning an IOObject stores it in Objects and publishes its IOObjectWebUtility methods as HTTP
 * GET routes, so an object must be assigned or stored before any command can name it.
 */
using FundamentalLib;
using Medulla.Types;
using System.ComponentModel;
using System.Reflection;

namespace Medulla.Core
{
    public class MedullaScriptEngine
    {
        /// <summary>
        /// Registry shared by every command, keyed by the name on the left of an assignment. A
        /// later assignment to the same name replaces the entry, and InvokeExpr also looks names up
        /// here to pass registered objects as arguments.
        /// </summary>
        public static Dictionary<string, IOObject> Objects = new();

        /// <summary>
        /// 获取Medulla IO Object
        /// </summary>
        /// <param name="name">对象名称</param>
        /// <returns>若对象不存在则返回null</returns>
        public static IOObject GetIOObject(string name)
        {
            if (!Objects.ContainsKey(name))
                return null;

            return Objects[name];
        }

        /// <summary>
        /// 获取Medulla IO Object
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="name">对象名称</param>
        /// <returns>若对象不存在则返回null</returns>
        public static T GetIOObject<T>(string name) where T: IOObject
        {
            // A missing name yields null. A stored object that is not a T makes the cast throw
            // InvalidCastException.
            return (T)(Objects.ContainsKey(name) ? Objects[name] : null);
        }

        /// <summary>
        /// Command forms: "led = board Create 3" gives firstToken "led" and expr "= board Create
        /// 3"; "led.Level = 5" gives expr ".Level = 5"; "led Blink 200" gives expr "Blink 200".
        /// Blank lines and lines starting with "//" return null.
        /// </summary>
        public static object ExecuteCommand(string cmd)
        {
            cmd = cmd.Trim();
            if (cmd.StartsWith("//") || cmd.Length == 0)
                return null;
            string firstToken = "";
            string expr = "";

            // Only the first delimiter counts, and the Trim on expr makes "a = b" route like
            // "a=b". A command with no space, dot or equals sign, such as "led", leaves expr empty
            // and throws below.
            for (int i = 0; i < cmd.Length; i++)
            {
                if (cmd[i] == ' '
                    || cmd[i] == '.'
                    || cmd[i] == '=')
                {
                    firstToken = cmd.Substring(0, i);
                    expr = cmd.Substring(i).Trim();
                    break;
                }
            }

            if (expr.Length > 0)
                return PerformAction(firstToken, expr[0], expr);
            else
                throw new Exception("Invalid first token");
        }

        /// <summary>
        /// c is the first character of expr: '=' assigns, '.' accesses a member, and anything else
        /// is taken as the start of a method name.
        /// </summary>
        private static object PerformAction(string firstToken,char c,string expr)
        {
            // Splits on single spaces and rejoins a quoted run into one token, dropping the quotes
            // and keeping its spaces, so "\"a b\"" becomes "a b" and "\"ab\"" becomes "ab". An
            // unterminated quote takes the rest of the line.
            string[] getParams(string istr)
            {                
                var arr = istr.Split(' ');
                var result = new List<string>();
                for(int i = 0; i < arr.Length; i++)
                {
                    if (arr[i].StartsWith("\""))
                    {
                        var tmp = arr[i].Substring(1);
                        while (!tmp.EndsWith("\"") && i + 1 < arr.Length)
                            tmp += " " + arr[++i];
                        result.Add(tmp.TrimEnd('"'));
                    } else
                    {
                        result.Add(arr[i]);
                    }
                }
                return result.ToArray();
            }
            // After the '=' come an object name, a method name and its arguments, so "led = board
            // Create 3" runs InvokeExpr("board", ["Create", "3"]).
            if (c == '=')
            {
                var parms = getParams(expr.Substring(1).Trim());
                var result = InvokeExpr(parms[0], parms.Skip(1).ToArray());

                // A null result is not stored, so any object already held under this name stays
                // registered.
                if(result == null)
                {
                    DLog.Log("[Medulla] warning: " + firstToken + " is null");
                    return null;
                }

                // Results that are not IOObjects are returned to the caller but not registered.
                IOObject obj = result as IOObject;
                if (obj != null)
                {
                    Objects[firstToken] = obj;
                    obj.Name = firstToken;

                    // GetMethods returns public instance and static methods. Each one marked
                    // IOObjectWebUtility gets the route "/name/method", for example "/led/Status".
                    foreach (var method in obj.GetType().GetMethods().Where(info => Attribute.IsDefined(info, typeof(IOObjectWebUtility))))
                    {
                        if (method.GetCustomAttribute<IOObjectWebUtility>().type == IOObjectWebUtility.WebType.WebPage)
                        {
                            // Handlers invoke the method with no arguments. A WebPage method must
                            // return byte[], which is served as text/html, or the cast throws when
                            // the route is requested.
                            PicoHttpServer.AddGetHandler<PicoHttpServer.BytesWithContentType>("/" + firstToken + "/" + method.Name, () =>
                            {
                                return new PicoHttpServer.BytesWithContentType()
                                {
                                    bytes = (byte[])method.Invoke(obj,Array.Empty<object>()),
                                    contentType = "text/html"
                                };
                            });
                        } else
                        {
                            // Every other WebType returns the method result as a plain object.
                            PicoHttpServer.AddGetHandler<object>("/" + firstToken + "/" + method.Name, () => 
                            { 
                                return method.Invoke(obj, Array.Empty<object>()); 
                            });
                        }
                    }
                }

                return result;
            } else if (c == '.')
            {
                if (!Objects.ContainsKey(firstToken))
                    throw new Exception("Object " + firstToken + " not found");

                IOObject obj = Objects[firstToken];

                // Splitting on '=' tells a read from a write: "Level = 5" gives ["Level ", " 5"]
                // and a write, while "Level" alone gives a read.
                string[] memberTokens = expr.Substring(1).Trim().Split('=');
                string memberName = memberTokens[0].Trim();
                // Only public members with the exact name are found, and a field is checked before
                // a property.
                var field = obj.GetType().GetField(memberName);
                var prop = obj.GetType().GetProperty(memberName);

                if (field == null && prop == null)
                    throw new Exception($"Field/Property {firstToken}.{memberName} not found");

                if(memberTokens.Length == 1)
                {
                    //getter
                    object fetchVal = field?.GetValue(obj);
                    // The field value wins. The property is read only when there is no field or
                    // the field holds null.
                    if(fetchVal == null && prop != null)
                        fetchVal = prop.GetValue(obj);
                    return fetchVal;
                } else
                {
                    //setter
                    var memberType = field?.FieldType;
                    if(memberType == null)
                        memberType = prop.PropertyType;

                    // The member type's TypeConverter turns the text into a value, so "5" becomes
                    // an int 5 for an int member. Text it cannot convert makes it throw.
                    var converter = TypeDescriptor.GetConverter(memberType);
                    var value = converter.ConvertFromString(memberTokens[1].Trim());

                    if (field != null)
                        field.SetValue(obj, value);
                    else
                        prop.SetValue(obj, value);
                    return value;
                }
            } else
            {
                // Plain call: expr starts with the method name, so "led Blink 200" calls Blink on
                // "led" with one token "200".
                return InvokeExpr(firstToken, getParams(expr));
            }
        }

        /// <summary>
        /// tokens[0] is the method name and the rest are raw argument strings.
        /// </summary>
        private static object InvokeExpr(string obj, string[] tokens)
        {
            if (!Objects.ContainsKey(obj))
                throw new Exception("Object " + obj + " not found");
            // Takes the first method with this name whose parameter count equals the argument
            // count, or whose last parameter is object[] with at least count minus one arguments.
            // Log(string, object[]) matches "Log a" and "Log a b c". GetMethods has no guaranteed
            // order, so overloads that both match may be picked either way.
            var method = Objects[obj].GetType().GetMethods().Where(
                m => (m.GetParameters().Length == tokens.Length - 1 || (m.GetParameters().Length > 0 &&
                    m.GetParameters().Last().ParameterType == typeof(object[]) && m.GetParameters().Length-1 < tokens.Length)) && m.Name == tokens[0]).ToArray().FirstOrDefault();
            if (method == null)
                throw new Exception($"Method {obj}.{tokens[0]} not found");

            var paras = method.GetParameters();
            object[] parObjs = new object[paras.Length];
            // iter indexes tokens from the first argument and moves by however many tokens each
            // parameter consumes, while i walks the parameters.
            int iter = 1;

            for (int i = 0; i < paras.Length; i++)
            {
                if (paras[i].ParameterType == typeof(short))
                {
                    // Running out of tokens before the parameters are filled throws.
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    // A "0x" prefix parses the rest as hexadecimal, so "0x1F" gives 31; otherwise
                    // the token is read as decimal.
                    if (tokens[iter].StartsWith("0x"))
                    {
                        // For signed types, Convert reads base-16 text as two's complement, so
                        // "0xFFFF" for a short gives -1.
                        parObjs[i] = Convert.ToInt16(tokens[iter++].Substring(2), 16);
                    }
                    else
                    {
                        parObjs[i] = short.Parse(tokens[iter++]);
                    }
                }
                else if (paras[i].ParameterType == typeof(ushort))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    if (tokens[iter].StartsWith("0x"))
                    {
                        parObjs[i] = Convert.ToUInt16(tokens[iter++].Substring(2), 16);
                    }
                    else
                    {
                        parObjs[i] = ushort.Parse(tokens[iter++]);
                    }
                }
                else if (paras[i].ParameterType == typeof(int))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    if (tokens[iter].StartsWith("0x"))
                    {
                        parObjs[i] = Convert.ToInt32(tokens[iter++].Substring(2), 16);
                    }
                    else
                    {
                        parObjs[i] = int.Parse(tokens[iter++]);
                    }
                }
                else if (paras[i].ParameterType == typeof(uint))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    if (tokens[iter].StartsWith("0x"))
                    {
                        parObjs[i] = Convert.ToUInt32(tokens[iter++].Substring(2), 16);
                    }
                    else
                    {
                        parObjs[i] = uint.Parse(tokens[iter++]);
                    }
                }
                else if (paras[i].ParameterType == typeof(long))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    if (tokens[iter].StartsWith("0x"))
                    {
                        parObjs[i] = Convert.ToInt64(tokens[iter++].Substring(2), 16);
                    }
                    else
                    {
                        parObjs[i] = long.Parse(tokens[iter++]);
                    }
                }
                else if (paras[i].ParameterType == typeof(ulong))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    if (tokens[iter].StartsWith("0x"))
                    {
                        parObjs[i] = Convert.ToUInt64(tokens[iter++].Substring(2), 16);
                    }
                    else
                    {
                        parObjs[i] = ulong.Parse(tokens[iter++]);
                    }
                }
                else if (paras[i].ParameterType == typeof(bool))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    // bool.Parse takes "true" or "false" in any letter case.
                    parObjs[i] = bool.Parse(tokens[iter++]);
                }
                else if (paras[i].ParameterType == typeof(float))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    // float.Parse and Double.Parse use the current culture's decimal separator.
                    parObjs[i] = float.Parse(tokens[iter++]);
                }
                else if (paras[i].ParameterType == typeof(double))
                {
                    if (iter == tokens.Length)
                    {
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    }
                    parObjs[i] = Double.Parse(tokens[iter++]);
                }
                else if (paras[i].ParameterType == typeof(byte[]))
                {
                    if (iter == tokens.Length)
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    List<byte> vals = new();
                    // Consumes consecutive hex tokens, so "0x01 0x02 abc" gives {1, 2} and leaves
                    // "abc" for the next parameter. If the next token lacks "0x", the array is
                    // empty and nothing is consumed.
                    while (iter < tokens.Length && tokens[iter].StartsWith("0x"))
                    {
                        vals.Add((byte)Convert.ToUInt32(tokens[iter++].Substring(2), 16));
                    }
                    parObjs[i] = vals.ToArray();
                }
                else if (paras[i].ParameterType == typeof(string))
                {
                    if (iter == tokens.Length)
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    // A string takes one token as is; quoted runs were already joined by
                    // getParams.
                    parObjs[i] = tokens[iter++];
                }
                else if (paras[i].ParameterType != typeof(object[]) && iter < tokens.Length && Objects.ContainsKey(tokens[iter]))
                {
                    parObjs[i] = Objects[tokens[iter++]];
                }
                else if(paras[i].ParameterType == typeof(object[])) //捕获剩下所有参数
                {
                    // Collects every remaining token as strings without conversion, giving an
                    // empty array when none are left.
                    parObjs[i] = tokens.Skip(iter).ToArray();
                }
                else
                {
                    if (iter == tokens.Length)
                        throw new Exception($"对象{obj}方法{tokens[0]}参数不足");
                    // An unresolved parameter is only reported on the console. Its slot stays null
                    // and the token is not consumed.
                    Console.WriteLine($"p{i}({paras[i].ParameterType.Name}) cannot resolve with {tokens[iter]}");
                }
            }

            // MethodInfo.Invoke wraps any exception thrown by the target method in a
            // TargetInvocationException.
            return method.Invoke(Objects[obj],parObjs);
        }
    }
}
