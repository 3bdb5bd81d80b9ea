/*
 * Turns a member-access lambda such as x => x.Id into the MemberInfo it reads, so the mapping
 * classes can let callers name properties in a typed way. When the property found is declared on
 * an interface, it is swapped for the property of TClass that implements it, matched through the
 * interface map's accessors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Alsano.SqlUtils.SqlTypeMapping
{
    public static class ExpressionUtils
    {
        public static MemberInfo GetMemberInfoFromLambda<TClass, TMember>(Expression<Func<TClass, TMember>> memberLambda)
        {
            Expression expression = memberLambda.Body;

            MemberExpression memberExpression;

            switch (expression.NodeType)
            {
                // A conversion wraps the member when the value is boxed or cast, e.g. x =>
                // (object)x.Id, so the member sits in the operand.
                case ExpressionType.Convert:
                    var unaryExpression = (UnaryExpression)expression;
                    memberExpression = (MemberExpression)unaryExpression.Operand;
                    break;
                case ExpressionType.MemberAccess:
                    memberExpression = (MemberExpression)expression;
                    break;
                default:
                    throw new Exception("Invalid lambda expression");
            }

            var member = memberExpression.Member;

            if (member is PropertyInfo)
            {
                // Swaps an interface property for the one TClass implements, so the returned
                // member belongs to TClass.
                if (member.DeclaringType.GetTypeInfo().IsInterface)
                {
                    member = FindPropertyImplementation((PropertyInfo)member, typeof(TClass));
                }
            }
            else if (!(member is FieldInfo))
            {
                throw new Exception("Invalid lambda expression");
            }

            return member;
        }

        private static PropertyInfo FindPropertyImplementation(PropertyInfo interfacePropertyInfo, Type actualType) {
            Type t = interfacePropertyInfo.DeclaringType;
            InterfaceMapping interfaceMap = actualType.GetInterfaceMap(t);
            // InterfaceMethods and TargetMethods are parallel arrays, so the index of each
            // interface accessor gives its implementing method.
            IEnumerable<MethodInfo>  actualPropertyAccessors = interfacePropertyInfo.GetAccessors(true)
                .Select(interfacePropertyAccessor => {
                    int interfaceMappingMethodIndex = Array.IndexOf(interfaceMap.InterfaceMethods, interfacePropertyAccessor);
                    return interfaceMap.TargetMethods[interfaceMappingMethodIndex];
                });
            // Non-public properties are searched too, since explicit implementations are private.
            // Single throws if no property, or more than one, has all the mapped accessors.
            return actualType.GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .Single(propertyInfo => {
                                MethodInfo[] propertyAccessors = propertyInfo.GetAccessors(true);
                                return actualPropertyAccessors.All(x => propertyAccessors.Contains(x));
                            });
        }
    }
}
