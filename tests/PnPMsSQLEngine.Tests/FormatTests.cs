/*
 * Checks, with an unconnected engine, how .NET column types map to T-SQL type names and how the
 * filter formatter turns an expression tree into T-SQL text.
 */
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DataTypes;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;
using Xunit;

namespace PnPMsSQLEngine.Tests
{
	public class FormatTests
	{
		[Fact]
		public void TypeToSQLStringMapsEachTypeAndRejectsOthers()
		{
			PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
			(Type type, int maxLength, string sql)[] cases =
			{
				(typeof(bool), -1, "bit"), (typeof(byte), -1, "tinyint"), (typeof(char), -1, "smallint"),
				(typeof(short), -1, "smallint"), (typeof(double), -1, "double precision"), (typeof(decimal), -1, "double precision"),
				(typeof(float), -1, "float"), (typeof(int), -1, "integer"), (typeof(uint), -1, "integer"), (typeof(long), -1, "bigint"),
				(typeof(string), -1, "NVarChar (4000)"), (typeof(string), 50, "NVarChar (50)"), (typeof(string), 4000, "NVarChar (4000)"),
				(typeof(string), 4001, "NVarChar(max)"), (typeof(Guid), -1, "uniqueidentifier"), (typeof(RowVersion), -1, "rowversion"),
			};
			// A maxLength of -1 leaves the column's default MaxLength, which the expected text
			// treats like 4000; a length over 4000 switches from the sized form to NVarChar(max),
			// and the spacing of both forms is compared exactly.
			foreach (var c in cases)
			{
				DataColumn col = new DataColumn("c", c.type);
				if (c.maxLength > 0)
				{
					col.MaxLength = c.maxLength;
				}
				Assert.Equal(c.sql, engine.TypeToSQLString(col));
			}
			// Types with no mapping must throw PnPException with BadColumnType rather than return
			// any text.
			foreach (Type bad in new[] { typeof(DateTime), typeof(byte[]) })
			{
				PnPException e = Assert.Throws<PnPException>(() => engine.TypeToSQLString(new DataColumn("c", bad)));
				Assert.Equal(PnPCompletionStatus.BadColumnType, e.Status);
			}
		}

		[Fact]
		public void FilterFormatterRendersTSqlLiterals()
		{
			PnPSQLFormatter formatter = new PnPMsSQLDbEngine().FilterFormatter;
			PnPExpression filter = new PnPAndExpression(
				new PnPCompareExpression("Tag]Name", "=", "O'Brien"),
				new PnPCompareExpression("Size", ">", 2.5),
				new PnPCompareExpression("Flag", "=", true),
				new PnPCompareExpression("Note", "=", null),
				new PnPCompareExpression("Uid", "=", Guid.Empty),
				new PnPCompareExpression("Made", "<", new DateTime(2026, 12, 11, 9, 30, 5, 250)));
			// Names are bracketed with ] doubled, strings become N'…' with quotes doubled, true
			// becomes 1, null becomes NULL, Guids and DateTimes are quoted, the latter in ISO form
			// with milliseconds, and the whole And is parenthesized once.
			Assert.Equal("([Tag]]Name] = N'O''Brien' and [Size] > 2.5 and [Flag] = 1 and [Note] = NULL and [Uid] = '00000000-0000-0000-0000-000000000000' and [Made] < '2026-12-11T09:30:05.250')",
				filter.ToSQLString(formatter));
		}
	}
}
