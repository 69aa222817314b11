/*
 * Models one aggregated observation of an invoker address calling an endpoint: a call count, an
 * average response time, and per-interval histories of call counts and average response times. A
 * record is built from a single logged call (count 1), or loaded from a DataRow, and can be saved
 * back to one. It grows by merging other records with AggregateRecord, or call by call through
 * IncrementCount, with PushCounts closing each interval into the history lists.
 * IdentifyPossibleConsumers matches the invoker address against deployed applications' hosts to
 * fill the consumer lists, and CompareTo uses those lists to order records within an endpoint.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace SelroRel
{
    public class ServiceConsumeRecord : IComparable
    {
        #region Basic DB stuff
        private long e_id;                  // db record id
        private long e_count;               // service invocation count
        private long e_importRecordDbId;    // Import record id of the source LogImportRecord
        /// <summary>
        /// Not persisted as an object: saveToRow writes its IntermediaryGivenName, ResolutionPath
        /// and IntermediaryGivenId, and loading restores only those strings, leaving this null.
        /// </summary>
        private EndpointEntity m_endpoint;       // the retrieved endpoint
        private string e_invokerAddress;    // invoker host address
        private string m_certificateOU;     // observed cert
        private string e_endpointName;      // endpoint name (as logged)
        private string e_resolutionPath;    // endpoint resolution path
        private string e_endpointId;        // endpoint Id
        private DateTime e_startTime;       // start time
        private long e_responseTime;        // service invocation avg response time
        #endregion

        // Reconciliation
        private List<ApplEntity> m_consumers = new List<ApplEntity>();           // true consumers
        /// <summary>
        /// Applications on a host carrying the invoker address that do not declare this endpoint as
        /// consumed; filled by IdentifyPossibleConsumers.
        /// </summary>
        private List<ApplEntity> m_potentialConsumers = new List<ApplEntity>();  // deployed application with the same address

        public DateTime StartTime { get { return e_startTime; } }
       
        public EndpointEntity Endpoint { get { return m_endpoint; } set { m_endpoint = value; } }
        public List<ApplEntity> Consumers { get { return m_consumers; } }
        public List<ApplEntity> PotentialConsumers{ get { return m_potentialConsumers; } }
        public string InvokerAddress { get { return e_invokerAddress; } }
        public string EndpointId { get { return e_endpointId; } }
        public string ResolutionPath { get { return e_resolutionPath; } }
        public string CertificateOU { get { return m_certificateOU; } }
        public long ResponseTime { get { return e_responseTime; } }
        public long Count { get { return e_count; } }

        // Load from Db
        private List<int> m_frequencies = new List<int> ();
        public List<int> Frequencies { get { return m_frequencies; } }
        /// <summary>
        /// Average response time per closed interval, meant to stay index-aligned with
        /// m_frequencies.
        /// </summary>
        private List<int> m_responseTimes = new List<int>();
        public List<int> ResponseTimes { get { return m_responseTimes; } }

        public ServiceConsumeRecord() { }

        /// <summary>
        /// Represents a single observed call, so the count starts at 1 and the average is that
        /// call's response time.
        /// </summary>
        public ServiceConsumeRecord(EndpointEntity endpoint, string invokerAddress, long responseTime, long importIdDb, DateTime startTime)
        {
            m_endpoint = endpoint;
            e_invokerAddress = invokerAddress;
            e_responseTime= responseTime;
            e_count = 1;
            e_importRecordDbId = importIdDb;
            e_startTime = startTime;
        }
        /// <summary>
        /// The copy keeps endpoint, invoker, average time and start time, but its count is reset to
        /// 1 and its import id to -1, and interval histories are not carried over; the consumer
        /// lists are new lists holding the same ApplEntity objects.
        /// </summary>
        public ServiceConsumeRecord CloneForReconciler()
        {
            ServiceConsumeRecord ret = new ServiceConsumeRecord(m_endpoint, e_invokerAddress, e_responseTime, -1, e_startTime);
            ret.CopyConsumers(this);
            return ret;
        }
        public void CopyConsumers(ServiceConsumeRecord source)
        {
            m_consumers= source.Consumers.ToList();
            m_potentialConsumers = source.PotentialConsumers.ToList();
        }
        /// <summary>
        /// Keeps the earlier start time, combines averages weighted by count, and unions both
        /// consumer lists without adding entries already present by ApplEntity equality.
        /// </summary>
        public void AggregateRecord (ServiceConsumeRecord toAggregate)
        {
            if (e_startTime > toAggregate.StartTime)
                e_startTime = toAggregate.StartTime;
            // An empty record takes the other's values directly, which also avoids dividing by
            // zero when both counts are 0.
            if (e_count == 0)
            {
                e_responseTime = toAggregate.ResponseTime;
                e_count = toAggregate.Count;
            }
            else
            {
                // Weighted integer mean, truncated: 100 ms over 2 calls merged with 40 ms over 3
                // gives (200 + 120) / 5 = 64 ms, with count 5.
                e_responseTime = (e_responseTime * e_count + toAggregate.ResponseTime * toAggregate.Count) / (e_count + toAggregate.Count);
                e_count += toAggregate.Count;
            }


            if (toAggregate.Consumers.Count > 0)
            {
                foreach (ApplEntity appl in toAggregate.Consumers)
                {
                    if (!m_consumers.Contains(appl))
                        m_consumers.Add(appl);
                }
            }
            if (toAggregate.PotentialConsumers.Count > 0)
            {
                foreach (ApplEntity appl in toAggregate.PotentialConsumers)
                {
                    if (!m_potentialConsumers.Contains(appl))
                        m_potentialConsumers.Add(appl);
                }
            }
        }
        
        /// <summary>
        /// Unlike LoadFromDB this does not read a start time, so e_startTime keeps whatever it held
        /// before.
        /// </summary>
        public bool LoadFromSummaryDB(DataRow row)
        {
            return loadFromDB(row);
        }
        public bool LoadFromDB(DataRow row)
        {
            string dateVal = row.Field<string>("startTime");
            // Must match the format the save methods write; ParseExact throws on any other layout
            // or on a null value.
            e_startTime = DateTime.ParseExact(dateVal, "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

            return loadFromDB(row);

        }
        private bool loadFromDB(DataRow row)
        {
            // A DBNull column becomes an empty JSON array, so the history list loads as empty
            // rather than failing.
            string freqs = row["frequencies"].GetType() != typeof(DBNull) ? row.Field<string>("frequencies") : "[ ]" ;
            m_frequencies = JsonSerializer.Deserialize(freqs, typeof(List<int>)) as List<int>;
            string respTimes = row["respTimes"].GetType() != typeof(DBNull) ? row.Field<string>("respTimes") : "[ ]";
            m_responseTimes = JsonSerializer.Deserialize(respTimes, typeof(List<int>)) as List<int>;

            e_id = row.Field<long>("id");
            e_importRecordDbId = row.Field<long>("ImportRecord");
            e_responseTime = row.Field<long>("responseTime");
            e_count = row.Field<long>("count");
            e_endpointName = row.Field<string>("endpointName");
            e_resolutionPath = row.Field<string>("resolutionPath");
            e_endpointId = row.Field<string>("endpointId");
            e_invokerAddress = row.Field<string>("invokerAddress");
            // Stored as an integer; any positive value reads as true.
            long foundInSS = row.Field<long>("foundInSoaScape");
            e_foundInSoaScape = foundInSS > 0 ? true : false;

            return true;
        }
        /// <summary>
        /// Writes the same columns as SaveToDbRow, start time included.
        /// </summary>
        public bool SaveToSummaryDbRow(DataRow row)
        {
            saveToRow(row);
            row["startTime"] = e_startTime.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
  
            return true;

        }
        public bool SaveToDbRow(DataRow row)
        {
            saveToRow(row);
            row["startTime"] = e_startTime.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);

            return true;
        }
        /// <summary>
        /// Requires m_endpoint to be set, since the endpoint name, resolution path and id are read
        /// from it rather than from this record's own fields; the id column is not written here.
        /// </summary>
        private bool saveToRow(DataRow row)
        {
            string freqs = "[ ]";
            string respTimes = "[ ]";
            freqs = m_frequencies != null ? JsonSerializer.Serialize(m_frequencies) : "[ ]";
            respTimes = m_responseTimes != null ? JsonSerializer.Serialize(m_responseTimes) : "[ ]";
            row["frequencies"] = freqs;
            row["respTimes"] = respTimes;


            row["ImportRecord"] = e_importRecordDbId;
            row["endpointName"] = m_endpoint.IntermediaryGivenName;
            row["resolutionPath"] = m_endpoint.ResolutionPath;
            row["endpointId"] = m_endpoint.IntermediaryGivenId;
            row["invokerAddress"] = e_invokerAddress;
            row["responseTime"] = e_responseTime;
            row["count"] = e_count;
            row["foundInSoaScape"] = e_foundInSoaScape == true ? 1 : 0;

            return true;
        
        }
        
        /// <summary>
        /// Updates the overall average and the current interval's average in one step; the prefix
        /// increment raises each count before it serves as divisor. Example: an average of 100 over
        /// 1 call plus a 200 ms call gives (100*1 + 200) / 2 = 150, with count 2.
        /// </summary>
        public void IncrementCount(int responseTime)
        {
            e_responseTime = (e_responseTime * e_count + responseTime) / ++e_count;
            m_respTimeByInterval = (m_respTimeByInterval* m_frequencyByInterval + responseTime) / (++m_frequencyByInterval);

        }
        /// <summary>
        /// Left-pads both histories with zeros so the frequency list reaches numberOfIntervals
        /// entries, treating the missing ones as earlier intervals with no calls. Example: 2
        /// entries and 5 intervals prepend 3 zeros to each list. Response times receive the same
        /// number of zeros, computed from the frequency list's length. Lists already long enough
        /// are left unchanged.
        /// </summary>
        public void CorrectIntervalValues(int numberOfIntervals)
        {
            if (m_frequencies.Count < numberOfIntervals)
            {
                int frequenciesMissing = numberOfIntervals - m_frequencies.Count;
                List<int> projectedZeroes = Enumerable.Repeat(0, frequenciesMissing).ToList();
                projectedZeroes.AddRange(m_frequencies);
                m_frequencies = projectedZeroes;

                List<int> projectedZeroes2 = Enumerable.Repeat(0, frequenciesMissing).ToList();
                projectedZeroes2.AddRange(m_responseTimes);
                m_responseTimes = projectedZeroes2;
            }

        }
        /// <summary>
        /// Closes the current interval: appends its call count and average, truncated to int, to
        /// the histories, then zeroes both tallies for the next interval.
        /// </summary>
        public void PushCounts()
        {
            m_frequencies.Add((int)m_frequencyByInterval);
            m_responseTimes.Add((int)m_respTimeByInterval);
            m_respTimeByInterval = 0;
            m_frequencyByInterval = 0;
        }

        /// <summary>
        /// Set by IdentifyPossibleConsumers and persisted as 1 or 0.
        /// </summary>
        private bool e_foundInSoaScape;     // federated service consumer is identified in SoaScape   
        /// <summary>
        /// Calls seen in the current interval; together with the next field, reset by PushCounts.
        /// </summary>
        private long m_frequencyByInterval;
        private long m_respTimeByInterval;
        /// <summary>
        /// Takes the deployed applications whose host has an address equal to the invoker address
        /// and splits them: those declaring this endpoint as consumed become consumers, the rest
        /// potential consumers. Both lists are replaced rather than merged. Returns and stores
        /// whether at least one consumer was found.
        /// </summary>
        public bool IdentifyPossibleConsumers(List<ApplEntity> deployedApps)
        {
            m_consumers = deployedApps.FindAll(appl => appl.Host.Addresses.Find(addr=> addr.Address.Equals(e_invokerAddress)) != null && (appl.ConsumedEndpoints.Contains(m_endpoint)));

            m_consumers = new List<ApplEntity>();
            m_potentialConsumers = new List<ApplEntity>();
            foreach (ApplEntity appl in deployedApps)
            {
                if (appl.Host.Addresses.Find(addr => addr.Address.Equals(e_invokerAddress)) != null)
                {
                    if (appl.ConsumedEndpoints.Contains(m_endpoint))
                        m_consumers.Add(appl);
                    else
                        m_potentialConsumers.Add(appl);
                }
            }

            e_foundInSoaScape = m_consumers.Count > 0 ? true : false;

            return e_foundInSoaScape;
        }
        /// <summary>
        /// Orders by endpoint first, then puts records with no consumers before those with some.
        /// Among records without consumers, those also without potential consumers come first, and
        /// ties there fall to the invoker address. Otherwise the first entry of each consumer list,
        /// or of each potential-consumer list, decides.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            ServiceConsumeRecord otherRec = obj as ServiceConsumeRecord;

            // Only when the endpoint objects differ by reference does the comparison defer to
            // EndpointEntity.CompareTo.
            if (m_endpoint != otherRec.Endpoint)
                return m_endpoint.CompareTo(otherRec.Endpoint);

            if (m_consumers.Count == 0 && otherRec.Consumers.Count == 0)
                if (m_potentialConsumers.Count == 0 && otherRec.PotentialConsumers.Count == 0)
                    return e_invokerAddress.CompareTo(otherRec.InvokerAddress);
                else
                    if (m_potentialConsumers.Count == 0)
                        return -1;
                    else if (otherRec.PotentialConsumers.Count == 0)
                        return 1;
                    else return m_potentialConsumers.First().CompareTo(otherRec.PotentialConsumers.First());

                

            if (m_consumers.Count == 0)
                return -1;
            else if (otherRec.Consumers.Count == 0)
                return 1;


            return m_consumers.First().CompareTo(otherRec.Consumers.First());
        }
    }
}
