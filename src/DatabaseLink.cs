/*
 * Wraps one SQL Server connection for the service. The constructor builds a SQL-login connection
 * string from registry settings. Every execute, bulk copy and transaction method then takes one
 * lock, so only one thread at a time uses the shared command. A caller stages parameters with
 * AddParameter on its own thread and then calls an Execute method, which moves them onto the
 * command, runs it and clears them. Failures are logged and come back as false or null instead of
 * being thrown, and the two controller lookups go through the same path.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Threading;

namespace OmniaWCMService
{
	/// <summary>
	/// One connection and one command are shared by every call. Each Execute method opens the
	/// connection, runs, closes it and clears the parameters, so parameters added beforehand apply
	/// only to the same thread's next execute. Between BeginTransaction and its commit or rollback
	/// the connection stays open.
	/// </summary>
	public class DatabaseLink
	{
		protected string _strConnString;
		protected SqlConnection _sc;
		protected SqlCommand _sComm;
		/// <summary>
		/// The current transaction, or null. While it is set, every method leaves the connection
		/// open and the command is enlisted in it.
		/// </summary>
		protected SqlTransaction _st;

		/// <summary>
		/// Every method that touches _sc, _sComm or _st locks on this object.
		/// </summary>
		private readonly object _oConnSemaphore;

		/// <summary>
		/// Parameters added on each thread, waiting for that thread's next execute.
		/// </summary>
		private readonly ThreadLocal<List<SqlParameter>> _parameters = new ThreadLocal<List<SqlParameter>>(() => new List<SqlParameter>());

		/// <summary>
		/// This changes the shared command, so the setting stays for later executes from any thread
		/// until someone sets it again.
		/// </summary>
		public CommandType CommandType { get => _sComm.CommandType; set => _sComm.CommandType = value; }
		public string ConnString { get => _strConnString; }

		public DatabaseLink()
		{
			string strServer = (string)WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_SERVER");
			string strDB = (string)WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_NAME");
			string strUsr = (string)WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_USERNAME");
			// The stored password passes through Security.Decrypt before it goes into the
			// connection string.
			string strPass= Security.Decrypt((string)WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_PASSWORD"));

			_strConnString = "Data Source=" + strServer +
							 ";Initial Catalog=" + strDB +
							 ";Integrated Security=False" +
							 ";User ID=" + strUsr +
							 ";Password=" + strPass + ";";

			_sc = new SqlConnection(_strConnString);
			_sComm = _sc.CreateCommand();
			_sComm.CommandType = CommandType.Text;
			_st = null;

			_oConnSemaphore = new object();
		}

		public bool ExecuteScalar(string strQuery, ref int iRet)
		{
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				try
				{
					_sComm.CommandText = strQuery;
					TakeParameters();
					// The connection is opened only outside a transaction, because a transaction
					// already holds it open.
					if (_st == null) _sc.Open();
					// A null result, such as no rows, converts to 0. DBNull throws and is reported
					// as false. On failure iRet keeps its previous value.
					iRet = Convert.ToInt32(_sComm.ExecuteScalar());
				}
				catch (Exception e)
				{
					Logger.Instance.Error("error executing the query " + strQuery.ToUpper());
					Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
					bRet = false;
				}

				// The state check covers the case where Open itself failed, and inside a
				// transaction the connection stays open.
				if (_st == null && _sc.State == ConnectionState.Open)
					_sc.Close();
				// Parameters are cleared on success and on failure, so none reach the next
				// execute.
				_sComm.Parameters.Clear();
			}
			return bRet;
		}

		//One of input, output, returnvalue.
		public void AddParameter(string paramName, object paramValue, ParameterDirection parameterDirection, SqlDbType type, int? size)
		{
			SqlParameter sp = new SqlParameter(paramName, paramValue);
			sp.Direction = parameterDirection;
			// When size is null, the parameter keeps the size SqlParameter works out for itself.
			if (size != null) sp.Size = (int)size;

			// Setting the type after construction overrides the type SqlParameter inferred from
			// the value.
			sp.SqlDbType = type;

			_parameters.Value.Add(sp);
		}

		public void AddParameter(string paramName, object paramValue, ParameterDirection parameterDirection)
		{
			SqlParameter sp = new SqlParameter(paramName, paramValue);
			sp.Direction = parameterDirection;
			_parameters.Value.Add(sp);
		}

		public void AddParameter(string paramName, object paramValue)
		{
			// The type is inferred from the value's runtime type.
			AddParameter(paramName, paramValue, ParameterDirection.Input);
		}

		public void AddParameter(string paramName, object paramValue, SqlDbType type, int? size)
		{
			SqlParameter sp = null;
			if (size != null) sp = new SqlParameter(paramName, type, (int)size);
			else sp = new SqlParameter(paramName, type);

			// The value is assigned after the type and size are fixed, so the declared type is
			// kept.
			sp.Value = paramValue;

			try
			{
				_parameters.Value.Add(sp);
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
			}
		}

		/// <summary>
		/// Moves the calling thread's parameters onto the shared command; called under the lock.
		/// </summary>
		private void TakeParameters()
		{
			// Only the calling thread's list is moved. Parameters staged on other threads wait for
			// those threads' own executes.
			_sComm.Parameters.AddRange(_parameters.Value.ToArray());
			_parameters.Value.Clear();
		}

		public DataTable ExecuteQuery(string strQuery)
		{
			DataTable dData = null;
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				using (DataSet dDataSet = new DataSet())
				{
					_sComm.CommandText = strQuery;
					TakeParameters();

					try
					{
						if (_st == null) _sc.Open();
						using (SqlDataAdapter sda = new SqlDataAdapter(_sComm))
						{
							// The connection is already open, so Fill leaves it open and the close
							// below handles it.
							sda.Fill(dDataSet);
						}
					}
					catch (Exception e)
					{
						Logger.Instance.Error("error executing the query " + strQuery);
						Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
						bRet = false;
					}

					if (_st == null && _sc.State == ConnectionState.Open)
						_sc.Close();

					// The first result set becomes the return value. Any further result sets are
					// dropped, and null is returned on failure.
					if (bRet)
						dData = dDataSet.Tables[0];
					_sComm.Parameters.Clear();
				}
			}
			return dData;
		}

		public bool ExecuteNonQuery(string strQuery)
		{
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				_sComm.CommandText = strQuery;
				TakeParameters();

				try
				{
					if (_st == null) _sc.Open();
					_sComm.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					Logger.Instance.Error("error executing the query: " + strQuery);
					Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
					bRet = false;
				}

				if (_st == null && _sc.State == ConnectionState.Open)
					_sc.Close();
				_sComm.Parameters.Clear();
			}
			return bRet;
		}

		//dt.TableName must be valid
		public bool BulkCopy(DataTable dt)
		{
			bool bRet = false;

			lock (_oConnSemaphore)
			{
				try
				{
					if (_st == null) _sc.Open();

					// Passing _st makes the copy join the active transaction. When _st is null,
					// the copy runs on its own.
					using (SqlBulkCopy bc = new SqlBulkCopy(_sc, SqlBulkCopyOptions.Default, _st))
					{
						// Columns map by position to the table named by dt.TableName.
						bc.DestinationTableName = dt.TableName;
						bc.WriteToServer(dt);
						bRet = true;
					}
				}
				catch (Exception e)
				{
					Logger.Instance.Error("Bulk insert failed on table [" + dt.TableName + "] : " + e.Message);
				}

				if (_st == null && _sc.State == ConnectionState.Open)
					_sc.Close();
			}

			// Rows are cleared after the lock whether or not the copy succeeded, so the same table
			// can be filled again for the next batch.
			dt.Rows.Clear();
			return bRet;
		}

		//***********************************************************************
		//TableName(Column1DataType Column1Name, Column2DataType, Column2Name, etc.)
		//e.g => DataTable pippo = dl.MakeDataTable("TabellaPippo(long Pipp1, string Pipp2, DateTime Pipp3)");
		//valid TYPES are : int,  int32,  int64,  long
		//                  int16, short
		//					byte, tinyint
		//                  bool, boolean, bit
		//                  string, varchar, nvarchar
		//                  datetime
		//***********************************************************************

		public static DataTable MakeDataTable(string strTableDescr)
		{
			char[] chDelimiters = { '(', ')', ',', ' ' };
			// Splitting on parentheses, commas and spaces turns "T(long A, string B)" into T,
			// long, A, string, B.
			string[] strTabElem = strTableDescr.Split(chDelimiters, StringSplitOptions.RemoveEmptyEntries);

			//almeno il nome tabella e una colonna ci devono essere
			if (strTabElem.Length < 3)
				return null;

			// Element 0 is the table name. From element 1 on, the elements pair up as type and
			// then column name.
			DataTable dRet = new DataTable(strTabElem[0]);
			//comincia dall'elemento 1
			for (int i = 1; i + 1 < strTabElem.Length; i += 2)
			{
				DataColumn column = new DataColumn();
				// Lowering the case lets "Long" and "LONG" match too.
				switch (strTabElem[i].ToLower())
				{
					case "long":
					case "int64":
						column.DataType = Type.GetType("System.Int64");
						break;
					case "int":
					case "int32":
						column.DataType = Type.GetType("System.Int32");
						break;
					case "int16":
					case "short":
						column.DataType = Type.GetType("System.Int16");
						break;
					case "byte":
					case "tinyint":
						column.DataType = Type.GetType("System.Byte");
						break;
					case "bool":
					case "boolean":
					case "bit":
						column.DataType = Type.GetType("System.Boolean");
						break;
					case "string":
					case "varchar":
					case "nvarchar":
						column.DataType = Type.GetType("System.String");
						break;
					case "datetime":
						column.DataType = Type.GetType("System.DateTime");
						break;
					default:
						// One unknown type name throws away the whole table.
						return null;
				}
				column.ColumnName = strTabElem[i + 1];
				dRet.Columns.Add(column);
			}
			return dRet;
		}

		/// <summary>
		/// Opens the connection, which then stays open until the commit or rollback. Returns false
		/// when the transaction can't be begun.
		/// </summary>
		public bool BeginTransaction()
		{
			lock (_oConnSemaphore)
			{
				try
				{
					// A second call while a transaction is active raises an error, because
					// SqlConnection does not allow parallel transactions. The catch then logs it,
					// returns false and leaves the first transaction in place.
					if (_st == null) _sc.Open();
					if (_sc.State == ConnectionState.Open)
					{
						_st = _sc.BeginTransaction();
						// Enlisting the shared command makes later executes run inside the
						// transaction.
						_sComm.Transaction = _st;
						return (true);
					}
				}
				catch (Exception e)
				{
					Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
					// The connection is closed only if this call opened it.
					if (_st == null && _sc.State == ConnectionState.Open)
						_sc.Close();
				}
			}

			return (false);
		}

		/// <summary>
		/// Returns false when no transaction was begun. Ends the transaction and closes the
		/// connection.
		/// </summary>
		public bool CommitTransaction()
		{
			bool bRet = true;

			lock (_oConnSemaphore)
			{
				if (_st != null)
				{
					try
					{
						_st.Commit();
					}
					catch (Exception e)
					{
						Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
						bRet = false;
					}
					// These are reset even when Commit fails, so the link goes back to autocommit
					// with a closed connection.
					_st = null;
					_sComm.Transaction = null;
					_sc.Close();
				}
				else
					bRet = false;
			}

			return (bRet);
		}

		public void RollbackTransaction()
		{
			lock (_oConnSemaphore)
			{
				if (_st != null)
				{
					try
					{
						// A failed rollback is ignored, and the state below is reset either way.
						_st.Rollback();
					}
					catch
					{
						// Ignore it since we in Rollback already
					}
					_st = null;
					_sComm.Transaction = null;
					_sc.Close();
				}
			}
		}

		/// <summary>
		/// Leaves the connection closed, whatever the result, unless a transaction holds it open.
		/// </summary>
		public bool isConnected()
		{
			bool bRet = false;
			lock (_oConnSemaphore)
			{
				try
				{
					// Opening and closing the connection once tests whether the server can be
					// reached.
					if (_st == null) _sc.Open();
					bRet = _sc.State == ConnectionState.Open;
				}
				catch
				{
					bRet = false;
				}
				finally
				{
					// Inside a transaction the connection is left open.
					if (_st == null) _sc.Close();
				}
			}
			return bRet;
		}

		public DataTable ExecuteQueryWithPrepare(string strQuery)
		{
			DataTable dData = null;
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				_sComm.CommandText = strQuery;
				TakeParameters();
				using (DataSet dDataSet = new DataSet())
				{
					try
					{
						if (_st == null) _sc.Open();
						// Prepare needs an open connection, so it comes after Open.
						// Variable-length parameters need explicit sizes, which the size overloads
						// provide.
						_sComm.Prepare();
						using (SqlDataAdapter sda = new SqlDataAdapter(_sComm))
						{
							sda.Fill(dDataSet);
						}
					}
					catch (Exception e)
					{
						Logger.Instance.Error("error executing the query " + strQuery.ToUpper());
						Logger.Instance.Error(e.Message);
						bRet = false;
					}

					if (_st == null && _sc.State == ConnectionState.Open)
						_sc.Close();

					if (bRet)
						dData = dDataSet.Tables[0];
				}
				// Parameters are cleared on both paths, as in the other execute methods.
				_sComm.Parameters.Clear();
			}
			return dData;
		}

		public bool ExecuteNonQueryWithPrepare(string strQuery)
		{
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				_sComm.CommandText = strQuery;
				TakeParameters();

				try
				{
					if (_st == null) _sc.Open();
					_sComm.Prepare();
					_sComm.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					Logger.Instance.Error("error executing the query " + strQuery.ToUpper());
					Logger.Instance.Error(e.Message);
					bRet = false;
				}

				if (_st == null && _sc.State == ConnectionState.Open)
					_sc.Close();
				_sComm.Parameters.Clear();
			}

			return bRet;
		}

		public string GetControllerExternalCodeFromControllerId(int controllerId)
		{
			string strRet = null;
			try
			{
				// This sets the shared command's type, which affects other threads' later executes
				// as well.
				CommandType = CommandType.Text;

				// ExecuteQuery on this same thread picks up this parameter.
				AddParameter("@ControllerID", controllerId);


				string strQuery = "SELECT ExternalCode FROM Controllers WHERE ControllerID = @ControllerID";
				using (DataTable dt = ExecuteQuery(strQuery))
				{
					if (dt != null && dt.Rows.Count > 0)
					{
						DataRow dr = dt.Rows[0];
						if (dr["ExternalCode"] != System.DBNull.Value)
							strRet = dr["ExternalCode"].ToString();
					}
				}
			}
			catch
			{

			}
			// Null when no row matches, when ExternalCode is NULL, or when anything fails.
			return strRet;
		}

		/// <summary>
		/// The keys of vParameters name parameters staged earlier with AddParameter. After a
		/// successful run, each key maps to that parameter's value after execution.
		/// </summary>
		public bool ExecuteNonQueryWithPrepareAndOutputParameters(string strQuery, ref Dictionary<string, object> vParameters)
		{
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				_sComm.CommandText = strQuery;
				TakeParameters();

				try
				{
					if (_st == null) _sc.Open();
					_sComm.Prepare();
					_sComm.ExecuteNonQuery();

					//save out param
					if (vParameters != null)
					{
						Dictionary<string, object> vReturnParameters = new Dictionary<string, object>();
						foreach (KeyValuePair<string, object> kv in vParameters)
						{
							string strKey = kv.Key;
							// The indexer throws if a key is not one of the command's parameters.
							// That lands in the catch and returns false.
							object val = _sComm.Parameters[strKey].Value;
							vReturnParameters.Add(strKey, val);
						}
						// The caller's reference is replaced with a new dictionary, and the one
						// passed in is not changed.
						vParameters = vReturnParameters;
					}
				}
				catch (Exception e)
				{
					Logger.Instance.Error("error executing the query " + strQuery.ToUpper());
					Logger.Instance.Error(e.Message);

					bRet = false;
				}

				if (_st == null && _sc.State == ConnectionState.Open)
					_sc.Close();
				_sComm.Parameters.Clear();
			}

			return bRet;
		}

		// Do not check if DB connection is open
		public bool ExecuteScalarObj(string strQuery, ref object result)
		{
			bool bRet = true;
			lock (_oConnSemaphore)
			{
				try
				{
					_sComm.CommandText = strQuery;
					TakeParameters();
					if (_st == null) _sc.Open();
					// The raw result is passed through: null when there are no rows, DBNull when
					// the value is NULL.
					result = _sComm.ExecuteScalar();
				}
				catch (Exception e)
				{
					Logger.Instance.Error("error executing the query " + strQuery.ToUpper());
					Logger.Instance.Error(e.Message + "\n" + e.StackTrace);
					result = null;
					bRet = false;
				}

				if (_st == null && _sc.State == ConnectionState.Open)
					_sc.Close();
				_sComm.Parameters.Clear();
			}
			return bRet;
		}

		public int GetControllerId(string controllerCode)
		{
			int controllerId = -1;

			try
			{
				CommandType = CommandType.Text;
				// The probe opens and closes the connection before the query. When it fails, no
				// parameter is staged and -1 comes back.
				if (isConnected())
				{
					DataTable dt = null;
					// A null code is sent as an empty string, so it matches only rows whose
					// ExternalCode is empty.
					AddParameter("@ExternalCode", (object)controllerCode ?? string.Empty);
					string strQuery = @"
						SELECT
						ControllerID
						FROM Controllers WHERE ExternalCode = @ExternalCode";

					dt = ExecuteQuery(strQuery);

					if (dt != null && dt.Rows.Count > 0)
					{
						// -1 stays when no row matches or when parsing or the query fails.
						controllerId = int.Parse(dt.Rows[0]["ControllerID"].ToString());
					}
				}

			}
			catch
			{
				controllerId = -1;
			}
			return controllerId;
		}
	}
}
