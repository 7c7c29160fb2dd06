/*
 * Builds and runs parameterized SQL INSERT statements for entities through Dapper, on a connection
 * and transaction the caller supplies. Both insert methods read the entity's public properties by
 * reflection and skip the one named id in any casing. They take the table name from its
 * TableAttribute. Each object goes to GetInsertValueList, which fills a shared DynamicParameters
 * and returns the matching value tokens. ExecInsertList sends one multi-row statement per batch,
 * while ExecInsert sends one row and reads back the new identity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BRIVELIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;
using BRIVELIN.Core.Exceptions;
using System.Data;
using Dapper;
using System.Text;

namespace BRIVELIN.Common.Base.Helpers
{
	internal static class SqlHelper
	{ 
		private static List<string> GetInsertValueList<T>(T item, IEnumerable<PropertyInfo> properties, DynamicParameters parameters, int rowIndex) where T : EntityBase
		{
			var valueSqlList = new List<string>();
			var colIndex = 0;

			foreach (var property in properties)
			{
				var propVal = property.GetValue(item);
				var paramName = $"@p{rowIndex}_{colIndex++}";

				if (propVal == null)
				{
					valueSqlList.Add("NULL");
				}
				else
				{
					object paramVal;
					// Dates are cut to whole seconds: Ticks modulo TicksPerSecond is the
					// sub-second part, so 10:15:30.750 is stored as 10:15:30.
					if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
					{
						var dt = Convert.ToDateTime(propVal);
						paramVal = dt.AddTicks(-(dt.Ticks % TimeSpan.TicksPerSecond));
					}
					else if (property.PropertyType == typeof(string))
					{
						paramVal = Convert.ToString(propVal);
					}
					else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
					{
						paramVal = Convert.ToBoolean(propVal);
					}
					else if (property.PropertyType.IsEnum)
					{
						// Enums are sent as their integer value; a nullable enum is not IsEnum, so
						// it goes through the last branch unchanged.
						paramVal = (int)propVal;
					}
					else
					{
						paramVal = propVal;
					}

					parameters.Add(paramName, paramVal);
					valueSqlList.Add(paramName);
				}
			}

			return valueSqlList;
		}

		/// <summary>
		/// 执行Insert语句
		/// </summary>
		/// <param name="entityList"></param>
		/// <param name="connection"></param>
		/// <param name="transaction"></param>
		/// <returns></returns>
		/// <exception cref="BRIVELINException"></exception>
		internal static void ExecInsertList<T>(List<T> entityList, IDbConnection connection, IDbTransaction transaction) where T : EntityBase
        {
			// An empty list sends nothing and returns before the table attribute is checked.
			if (!entityList.Any()) return;

			// Columns and table come from the first item's runtime type, so every item is expected
			// to be of that same type.
			var def = entityList.First();
			var properties = def.GetType().GetProperties().Where(t => t.Name.ToLower() != "id");
			var colList = properties.Select(t => t.Name).ToList();

			var tableAttribute = def.GetType().GetCustomAttribute<TableAttribute>();
			if (tableAttribute == null)
			{
				throw new BRIVELINException("未找到Table定义:" + def.GetType().FullName);
			}

			// SQL Server 单条语句最多支持2100个参数，按批次拆分执行
			const int maxParameterCount = 2000;
			// With 7 columns, 2000/7 gives 285 rows per statement, which keeps each statement
			// under the parameter limit; a statement never holds more than the 1000 rows that one
			// VALUES clause allows.
			var batchSize = Math.Min(1000, Math.Max(1, maxParameterCount / Math.Max(1, colList.Count)));

			// Each batch gets its own parameter set and restarts row indexes at 0. Names like
			// @p0_0 repeat across statements but never within one.
			foreach (var batch in entityList.Chunk(batchSize))
			{
				var sb = new StringBuilder("INSERT INTO " + tableAttribute.Name + " ");
				sb.Append($"({string.Join(",", colList)})");
				sb.AppendLine("VALUES");

				var parameters = new DynamicParameters();
				var insertSqlValueList = new List<string>();
				for (var i = 0; i < batch.Length; i++)
				{
					var valueSqlList = GetInsertValueList(batch[i], properties, parameters, i);
					insertSqlValueList.Add("(" + string.Join(",", valueSqlList) + ")");
				}
				sb.AppendLine(string.Join(",", insertSqlValueList));

				// All batches share the caller's transaction, so the caller's commit or rollback
				// decides what happens to earlier batches if a later one fails.
				connection.Execute(sb.ToString(), parameters, transaction, default, default);
			}
		}

		/// <summary>
		/// 执行Insert语句
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="connection"></param>
		/// <param name="transaction"></param>
		/// <returns></returns>
		/// <exception cref="BRIVELINException"></exception>
		internal static long ExecInsert<T>(T entity, IDbConnection connection, IDbTransaction transaction) where T : EntityBase
		{
			var properties = entity.GetType().GetProperties().Where(t => t.Name.ToLower()!="id");
            var colList = properties.Select(t=>t.Name).ToList();
			var tableAttribute = entity.GetType().GetCustomAttribute<TableAttribute>();

			if (tableAttribute == null)
			{
				throw new BRIVELINException("未找到Table定义:" + entity.GetType().FullName);
			}

			var sb = new StringBuilder("INSERT INTO " + tableAttribute.Name + " ");
			sb.Append($"({string.Join(",", colList)})");
            sb.AppendLine("VALUES");
			var insertSqlValueList = new List<string>();
			var parameters = new DynamicParameters();
			var valueSqlList = GetInsertValueList(entity, properties, parameters, 0);
			insertSqlValueList.Add("(" + string.Join(",", valueSqlList) + ")");

            sb.AppendLine(string.Join(",", insertSqlValueList)+";");
            // The semicolon ends the INSERT, so SELECT SCOPE_IDENTITY() runs as a second statement
            // in the same batch. It returns the identity created in this scope, which
            // ExecuteScalar converts to long.
            sb.AppendLine("SELECT SCOPE_IDENTITY()");


            return connection.ExecuteScalar<long>(sb.ToString(), parameters, transaction, default, default);
		}
	}
}
