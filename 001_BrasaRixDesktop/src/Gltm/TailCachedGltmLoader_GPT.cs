/*
 * Runs a time-local traffic loading over a road network. Each node advances on its own tick grid,
 * and a priority queue orders node events by time. At each event the node takes the sending flows
 * of its incoming roads and its origin queue, limits them by the receiving room of its outgoing
 * roads, splits them with the routing shares for the current interval, and writes the result into
 * cumulative entry and exit curves. Per-road envelopes give the sending and receiving limits, and
 * they report when a rate change reaches the far end, which wakes the downstream node. At the end
 * the curves are closed and returned as profiles, after checks on storage and mass.
 */
using System.Collections.ObjectModel; using DynamicAssignment; using DynamicAssignment.FunctionalTime; using DynamicAssignment.MultiRate_GPT; using TransportData;
namespace BrasaRix.Desktop.Gltm;
/// <summary>Nonlinear local-clock GLTM loader. Each road keeps its forward and backward cumulative curves as envelopes that change only when a node changes its rate, so idle intervals do not expand to every local tick while capacity, spillback and jam storage are still enforced.</summary>
public sealed class TailCachedGltmLoader_GPT
{
    /// <summary>
    /// The clock holds the routing interval boundaries in seconds. The constructor copies it and
    /// checks that it starts at zero and strictly increases. Every node tick grid subdivides these
    /// intervals.
    /// </summary>
    private readonly DynamicAssignmentNetwork network; private readonly double[] clock;
    private readonly AggregateGltmArc[] parameters;
    /// <summary>
    /// Upper bound on a node's step when no fixed per-node steps are given.
    /// </summary>
    private readonly double maximumStep;
    private readonly System.Collections.Generic.IReadOnlyDictionary<string,FixedSignalGate_GPT> gates;
    /// <summary>
    /// Set only by the policy constructor. When present, each node uses its listed step instead of
    /// one derived from its roads.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyDictionary<string,double>? fixedNodeSteps;

    public double InitializationSeconds_GPT{get;private set;}
    public double EventLoopSeconds_GPT{get;private set;}
    public double FinalizationSeconds_GPT{get;private set;}
    public long EventCount_GPT{get;private set;}
    public long StoredKnots_GPT{get;private set;}
    /// <summary>
    /// These hold the smallest and largest dt actually executed by an event, reset at the start of
    /// each load.
    /// </summary>
    public double MinimumExecutedStepSeconds_GPT{get;private set;}
    public double MaximumExecutedStepSeconds_GPT{get;private set;}
    /// <summary>
    /// Called every million events with the event count and the simulated time.
    /// </summary>
    public System.Action<long,double>? Progress_GPT{get;set;}
    public System.Threading.CancellationToken Cancellation_GPT{get;set;}

    public TailCachedGltmLoader_GPT(DynamicAssignmentNetwork network,double[] clock,FixedGltmClockPolicy_GPT policy,System.Collections.Generic.IReadOnlyDictionary<string,FixedSignalGate_GPT> gates):this(network,clock,policy.NumericalArcs_GPT,gates,policy.ExtraUrbanStepSeconds_GPT)
    {
        // The policy must list exactly the network's node ids, no more and no fewer.
        if(network.Nodes.Count()!=policy.NodeSteps_GPT.Count||network.Nodes.Any(n=>!policy.NodeSteps_GPT.ContainsKey(n)))throw new System.ArgumentException("Fixed-clock policy belongs to another network.");
        fixedNodeSteps=policy.NodeSteps_GPT;
    }

    public TailCachedGltmLoader_GPT(DynamicAssignmentNetwork network,double[] clock,System.Collections.Generic.IEnumerable<AggregateGltmArc> arcs,System.Collections.Generic.IReadOnlyDictionary<string,FixedSignalGate_GPT> gates,double maximumStep=1.0)
    {
        System.ArgumentNullException.ThrowIfNull(network);System.ArgumentNullException.ThrowIfNull(clock);System.ArgumentNullException.ThrowIfNull(arcs);System.ArgumentNullException.ThrowIfNull(gates);
        // Gates are copied into a private read-only dictionary, so later changes to the caller's
        // dictionary do not affect loading.
        this.gates=new ReadOnlyDictionary<string,FixedSignalGate_GPT>(gates.ToDictionary(p=>p.Key,p=>p.Value));
        foreach(var gate in this.gates){network.GetArc(gate.Key);System.ArgumentNullException.ThrowIfNull(gate.Value);}
        this.network=network;this.clock=(double[])clock.Clone();parameters=arcs.ToArray();this.maximumStep=maximumStep;
        // Rejects a clock with fewer than two entries, a non-zero start, a non-finite entry or a
        // non-increasing entry, and rejects a step that is not finite and positive.
        if(clock.Length<2||clock[0]!=0||clock.Where((t,k)=>!double.IsFinite(t)||(k>0&&t<=clock[k-1])).Any()||!double.IsFinite(maximumStep)||maximumStep<=0)throw new System.ArgumentException("Invalid local GLTM clock.");
        if(parameters.Length!=network.Arcs.Count||parameters.Select(p=>p.ArcId).Distinct().Count()!=parameters.Length)throw new System.ArgumentException("Every road requires unique physical parameters.");
        // Virtual connectors need only a positive length and speed, since they act as pure delays.
        foreach(var p in parameters){var d=p.Diagram;network.GetArc(p.ArcId);if(p.Performance==AggregateLinkPerformance.VirtualConnector){if(!double.IsFinite(p.LengthMetres)||!double.IsFinite(d.vmax)||p.LengthMetres<=0||d.vmax<=0)throw new System.ArgumentException("Invalid virtual connector delay.");continue;}
            // Other roads need every diagram value finite and positive, gipo and gipe at least 1,
            // drop exactly 0, and kmax no smaller than gipo·q/v + gipe·q/w.
            if(new[]{p.LengthMetres,d.vmax,d.qmax,d.jwav,d.kmax,d.gipo,d.gipe}.Any(x=>!double.IsFinite(x)||x<=0)||d.gipo<1||d.gipe<1||d.drop!=0||d.kmax<d.gipo*d.qmax/d.vmax+d.gipe*d.qmax/d.jwav)throw new System.ArgumentException($"Invalid nonlinear GLTM parameters on {p.ArcId}: length={p.LengthMetres:R}, v={d.vmax:R}, q={d.qmax:R}, wave={d.jwav:R}, jam={d.kmax:R}.");}
    }

    public AggregateGltmResult Load_GPT(AggregateDynamicRouting routing)
    {
        System.ArgumentNullException.ThrowIfNull(routing);Cancellation_GPT.ThrowIfCancellationRequested();var initialization=System.Diagnostics.Stopwatch.StartNew();
        // The routing must supply one set of shares per clock interval.
        if(routing.IntervalCount!=clock.Length-1)throw new System.ArgumentException("Routing clock mismatch.");
        // Node ids are mapped to array positions, so each road stores its tail and head as integer
        // indexes.
        var ids=network.Nodes.ToArray();var indexes=ids.Select((id,i)=>(id,i)).ToDictionary(p=>p.id,p=>p.i);var roads=parameters.ToDictionary(p=>p.ArcId,p=>new Road_GPT(p,indexes[network.GetArc(p.ArcId).TailNodeId],indexes[network.GetArc(p.ArcId).HeadNodeId],gates.GetValueOrDefault(p.ArcId)));
        var incoming=new System.Collections.Generic.List<Road_GPT>[ids.Length];var outgoing=new System.Collections.Generic.List<Road_GPT>[ids.Length];for(int i=0;i<ids.Length;i++){incoming[i]=new();outgoing[i]=new();}
        foreach(var r in roads.Values){incoming[r.Head].Add(r);outgoing[r.Tail].Add(r);}
        // Nodes with equal steps share one TickGrid_GPT, keyed by the step value.
        var tickGrids=new Dictionary<double,TickGrid_GPT>();
        var nodes=ids.Select((id,i)=>new Node_GPT(id,incoming[i].ToArray(),outgoing[i].ToArray(),maximumStep,routing.OriginVolumes[id],clock,fixedNodeSteps?.GetValueOrDefault(id),tickGrids)).ToArray();
        // A node with any gated incoming road keeps ticking even when idle, so signal phases are
        // still sampled.
        var gatedNode=nodes.Select(n=>n.In.Any(a=>a.Gate is not null)).ToArray();
        var heap=new System.Collections.Generic.PriorityQueue<(int Node,int Version),double>();
        // Uses lazy deletion: each enqueue bumps the node's Version, and older heap entries are
        // skipped when dequeued. A time is clamped to the end of the node's current interval. It
        // is dropped if it is not after the node's time or not earlier than the time already
        // scheduled.
        void Schedule(int i,double time){var n=nodes[i];time=System.Math.Min(clock[n.Bin+1],time);if(time<=n.Time+1e-12||time>=n.Scheduled)return;n.Scheduled=time;n.Version++;heap.Enqueue((i,n.Version),time);}
        foreach(var(n,i)in nodes.Select((n,i)=>(n,i)))Schedule(i,n.NextTick_GPT(0));
        // released is demand released at origins. upstream is released but not yet admitted.
        // completed is vehicles stored on roads, increased on entry and decreased on exit. queued
        // starts at the routing's completed volume and gains flow sent to sinks.
        double released=0,completed=0,queued=routing.LocalCompletedVolume,upstream=0,conservationError=0;
        EventCount_GPT=0;MinimumExecutedStepSeconds_GPT=double.PositiveInfinity;MaximumExecutedStepSeconds_GPT=0.0;InitializationSeconds_GPT=initialization.Elapsed.TotalSeconds;initialization.Restart();
        while(heap.TryDequeue(out var item,out var time))
        {
            // Skips stale heap entries. A wake-up time that has been reached is cleared so it is
            // not scheduled again.
            var n=nodes[item.Node];if(item.Version!=n.Version)continue;n.Scheduled=double.PositiveInfinity;if(time>=n.PendingWake-1e-10)n.PendingWake=double.PositiveInfinity;
            // After a gap longer than one step, flat knots are written one unit before this event,
            // so the curves stay constant across the idle span instead of ramping.
            if(time-n.Time>n.Step*(1+1e-9))n.AdvanceIdle_GPT(System.Math.Max(n.Time,n.PreviousTick_GPT(time)));while(n.Bin<clock.Length-2&&n.Time>=clock[n.Bin+1]-1e-10)n.Bin++;
            var dt=time-n.Time;if(dt<=0)continue;MinimumExecutedStepSeconds_GPT=System.Math.Min(MinimumExecutedStepSeconds_GPT,dt);MaximumExecutedStepSeconds_GPT=System.Math.Max(MaximumExecutedStepSeconds_GPT,dt);
            // Schedule clamps every time to the bin end, so an event past the boundary means the
            // tick bookkeeping is broken.
            if(time>clock[n.Bin+1]+1e-9)throw new System.InvalidOperationException("Local event crossed a routing boundary.");
            n.Bind_GPT(routing);
            // Demand is released evenly over the interval. For example, 120 vehicles over a
            // 60-second bin with dt = 2 releases 4 vehicles.
            var exogenous=n.Demand[n.Bin]*dt/(clock[n.Bin+1]-clock[n.Bin]);released+=exogenous;n.Released+=exogenous;upstream+=exogenous;
            // The sendable total is the forward envelope, capped by what has entered. It snaps to
            // the full entry when the gap is within a relative 1.42e-14. Sending is then that
            // total minus what has already exited, further limited by capacity·dt or by the gate's
            // service in the interval.
            for(int i=0;i<n.In.Length;i++){var road=n.In[i];var room=System.Math.Min(road.Sending_GPT(time),road.Entry.LastValue);if(road.Entry.LastValue-room<1.4210854715202004e-14*System.Math.Max(1.0,road.Entry.LastValue))room=road.Entry.LastValue;var service=road.Gate is null?road.Capacity*dt:road.Gate.ServiceVehicles_GPT(n.Time,time,road.Capacity*3600);n.Sending[i]=System.Math.Min(service,System.Math.Max(0.0,room-road.Exit.LastValue));}
            // The last sending slot is the origin queue, which holds everything released but not
            // yet admitted.
            n.Sending[^1]=System.Math.Max(0.0,n.Released-n.Admitted);
            // Receiving is the backward envelope minus what has entered, capped by capacity·dt,
            // and the sink slot is unbounded. Ratio is receiving over the share-weighted load,
            // capped at 1. For example, receiving 5 against a load of 10 gives 0.5.
            for(int i=0;i<=n.Out.Length;i++){var receiving=i==n.Out.Length?double.PositiveInfinity:System.Math.Min(n.Out[i].Capacity*dt,System.Math.Max(0.0,n.Out[i].Receiving_GPT(time)-n.Out[i].Entry.LastValue));n.Open[i]=receiving>0;double load=0;for(int s=0;s<n.Sending.Length;s++)load+=n.Sending[s]*n.Shares[s*n.Ratio.Length+i];n.Ratio[i]=load>0?System.Math.Min(1.0,receiving/load):1.0;n.Into[i]=0;}
            var movedAny=false;
            for(int s=0;s<n.Sending.Length;s++)
            {
                double f=1;bool open=true;
                // A stream is scaled by the tightest ratio among the outputs it uses, so its whole
                // flow is held back together. open stays true only if all its used outputs could
                // receive.
                for(int o=0;o<n.Ratio.Length;o++)if(n.Shares[s*n.Ratio.Length+o]>0){f=System.Math.Min(f,n.Ratio[o]);open&=n.Open[o];}
                var moving=n.Sending[s]*f;movedAny|=moving>1e-12;
                for(int o=0;o<n.Ratio.Length;o++)n.Into[o]+=moving*n.Shares[s*n.Ratio.Length+o];
                // Flow from the origin slot moves from the upstream queue into the admitted total;
                // no road curve changes.
                if(s==n.In.Length){n.Admitted+=moving;upstream-=moving;continue;}
                // Records whether this road had an opportunity to discharge. It adds the outflow
                // to the exit curve and feeds the new outflow rate into the backward envelope,
                // anchored at the exit value before this step.
                var road=n.In[s];if(road.Gate is not null)open&=road.Gate.ServiceVehicles_GPT(n.Time,time,road.Capacity*3600)>0;road.Opportunity_GPT(n.Time,open);road.Exit.Add_GPT(time,road.Exit.LastValue+moving);road.Backward?.Advance_GPT(n.Time,time,moving/dt,road.Exit.PreviousValue);completed-=moving;
            }
            for(int i=0;i<n.Out.Length;i++)
            {
                // The inflow is appended to the entry curve and its rate fed to the forward
                // envelope. The envelope returns when this rate change reaches the road's end; a
                // virtual road instead uses a fixed delay of Free.
                var road=n.Out[i];var moving=n.Into[i];var beforeEntry=road.Entry.LastValue;road.Entry.Add_GPT(time,beforeEntry+moving);var leaveAt=road.Forward?.Advance_GPT(n.Time,time,moving/dt,beforeEntry)??n.Time+road.Free;completed+=moving;
                // When flow entered and the change time is finite, the head node gets a pending
                // wake at its first tick at or after that time.
                if(moving>1e-12&&double.IsFinite(leaveAt)){var target=nodes[road.Head];var when=target.NextTick_GPT(System.Math.Max(time,leaveAt));target.PendingWake=System.Math.Min(target.PendingWake,when);Schedule(road.Head,target.PendingWake);}
            }
            // Flow routed to the sink slot leaves the network.
            queued+=n.Into[^1];
            if(n.HasSource_GPT){n.Queue.Add_GPT(time,System.Math.Max(0.0,n.Released-n.Admitted));n.Departures.Add_GPT(time,n.Released);n.Admissions.Add_GPT(time,n.Admitted);}
            n.Time=time;
            // Each incident road must hold between zero and its storage, within 1e-7.
            foreach(var road in n.Incident){var stored=road.Entry.LastValue-road.Exit.LastValue;if(!double.IsFinite(stored)||stored<-1e-7||stored>road.Storage+1e-7)throw new System.InvalidOperationException($"Local GLTM storage violation on {road.Id}: {stored:R}/{road.Storage:R} at {time:R}.");}
            // Released demand must equal on-road stock plus sink volume plus upstream queue, after
            // removing the routing's completed offset, within a relative 1e-7.
            var mass=System.Math.Abs(routing.LocalCompletedVolume+released-completed-queued-upstream);conservationError=System.Math.Max(conservationError,mass);if(mass>1e-7*System.Math.Max(1.0,released))throw new System.InvalidOperationException("Local GLTM lost mass.");
            // Cancellation is checked every 4096 events.
            EventCount_GPT++;if((EventCount_GPT&4095)==0)Cancellation_GPT.ThrowIfCancellationRequested();if(EventCount_GPT%1_000_000==0)Progress_GPT?.Invoke(EventCount_GPT,time);
            if(time>=clock[^1])continue;
            while(n.Bin<clock.Length-2&&time>=clock[n.Bin+1]-1e-10)n.Bin++;
            // An active node ticks again at its next grid point. An idle node sleeps until a
            // pending wake or the end of its interval, where Bind_GPT may load new shares or
            // demand.
            if((gatedNode[item.Node]||n.Demand[n.Bin]>0)||movedAny||n.Released-n.Admitted>1e-10||n.HasIncomingSending_GPT())Schedule(item.Node,n.NextTick_GPT(time));
            else Schedule(item.Node,System.Math.Min(n.PendingWake,clock[n.Bin+1]));
        }
        EventLoopSeconds_GPT=initialization.Elapsed.TotalSeconds;initialization.Restart();
        var flows=new Dictionary<string,PiecewiseAffineProfile>();var exits=new Dictionary<string,PiecewiseAffineProfile>();var opportunities=new Dictionary<string,System.Collections.Generic.IReadOnlyList<bool>>();
        // Each road's exit curve is merged with its recorded open or closed changes, giving one
        // opportunity flag per exit segment.
        foreach(var road in roads.Values){flows[road.Id]=road.Entry.Finish_GPT(clock[^1]);var exit=road.ExitWithOpportunities_GPT(clock[^1]);exits[road.Id]=exit.Exit;opportunities[road.Id]=exit.Opportunities;}
        var queues=nodes.ToDictionary(n=>n.Id,n=>n.Queue.Finish_GPT(clock[^1]));
        var departures=nodes.ToDictionary(n=>n.Id,n=>n.Departures.Finish_GPT(clock[^1]));
        var admissions=nodes.ToDictionary(n=>n.Id,n=>n.Admissions.Finish_GPT(clock[^1]));
        double totalLocalRelease=routing.OriginVolumes.Values.Sum(p=>p.Sum());
        // Every scheduled origin volume must have been released by the end of the clock.
        if(Math.Abs(released-totalLocalRelease)>1e-7*Math.Max(1,totalLocalRelease))throw new System.InvalidOperationException($"Local GLTM did not release all scheduled demand: {released:R} of {totalLocalRelease:R}.");
        // Counts the knots kept across all returned profiles.
        StoredKnots_GPT=flows.Values.Sum(p=>(long)p.Times.Count)+exits.Values.Sum(p=>(long)p.Times.Count)+queues.Values.Sum(p=>(long)p.Times.Count)+departures.Values.Sum(p=>(long)p.Times.Count)+admissions.Values.Sum(p=>(long)p.Times.Count);
        var result=AggregateGltmResultFactory_GPT.Create_GPT(flows,exits,queues,departures,admissions,queued,System.Math.Max(0,upstream),System.Math.Max(0,completed),conservationError,released+routing.LocalCompletedVolume,roads.ToDictionary(p=>p.Key,p=>p.Value.Free),opportunities);
        FinalizationSeconds_GPT=initialization.Elapsed.TotalSeconds;
        return result;
    }

    private sealed class TickGrid_GPT
    {
        internal readonly int[] Pieces;internal readonly double[] Units;
        /// <summary>
        /// Splits each interval into the fewest equal pieces not longer than step, so ticks land
        /// exactly on interval boundaries. For example, a 10-second interval with step 3 gives 4
        /// pieces of 2.5 seconds.
        /// </summary>
        internal TickGrid_GPT(double[] clock,double step){Pieces=new int[clock.Length-1];Units=new double[Pieces.Length];for(int i=0;i<Pieces.Length;i++){var length=clock[i+1]-clock[i];int pieces=(int)System.Math.Ceiling(length/step);Pieces[i]=pieces;Units[i]=length/pieces;}}
    }

    private sealed class Node_GPT
    {
        private readonly TickGrid_GPT tickGrid;
        public readonly Curve_GPT Queue=new(),Departures=new(),Admissions=new();
        private readonly double[] clock;
        public readonly string Id;public readonly Road_GPT[] In,Out,Incident;public readonly double Step;public readonly double[] Demand;public readonly bool HasSource_GPT;
        public readonly double[] Shares,Sending,Ratio,Into;public readonly bool[] Open;
        public double Time;public double Released,Admitted;public int Bin;public double Scheduled=double.PositiveInfinity;public double PendingWake=double.PositiveInfinity;public int Version;private int bound=-1;
        public Node_GPT(string id,Road_GPT[] incoming,Road_GPT[] outgoing,double maximum,System.Collections.Generic.IReadOnlyList<double> demand,double[] clock,double? fixedStep,System.Collections.Generic.Dictionary<double,TickGrid_GPT> tickGrids)
        {
            this.clock=clock;Id=id;In=incoming;Out=outgoing;Incident=incoming.Concat(outgoing).ToArray();Demand=demand.ToArray();HasSource_GPT=Demand.Any(v=>v!=0);
            // The default step is the shortest minimum traversal time among incident roads, or the
            // maximum if that is smaller, times a factor just below 1. This keeps a step strictly
            // shorter than any incident road's minimum traversal time. A node with no roads uses
            // the maximum.
            Step=fixedStep??incoming.Concat(outgoing).Select(a=>a.MinimumTime).Append(maximum).Min()*0.999999999999;
            if(!tickGrids.TryGetValue(Step,out var grid)){grid=new TickGrid_GPT(clock,Step);tickGrids.Add(Step,grid);}
            tickGrid=grid;
            Sending=new double[In.Length+1];Ratio=new double[Out.Length+1];Into=new double[Out.Length+1];Open=new bool[Out.Length+1];Shares=new double[Sending.Length*Ratio.Length];
        }
        public bool HasIncomingSending_GPT(){ for(int i=0;i<In.Length;i++) if(Sending[i]>1e-10)return true; return false; }
        public double NextTick_GPT(double after)
        {
            if(after>=clock[^1]-1e-10)return clock[^1];
            // Uses the current bin when it contains the time, otherwise a binary search. An exact
            // boundary match gives the interval starting there.
            int piece=after>=clock[Bin]&&after<clock[Bin+1]?Bin:System.Array.BinarySearch(clock,after);if(piece<0)piece=~piece-1;piece=System.Math.Min(piece,clock.Length-2);
            // Returns the first grid point strictly after the given time, with a 1e-9 tolerance in
            // units. For example, with unit 2.5 from 0, an input of 5 gives 7.5 and an input of
            // 4.9 gives 5.
            int count=tickGrid.Pieces[piece];double unit=tickGrid.Units[piece];int tick=(int)System.Math.Floor((after-clock[piece])/unit+1e-9)+1;
            // A tick at or past the piece count returns the interval's end boundary.
            return tick>=count?clock[piece+1]:clock[piece]+tick*unit;
        }
        public double PreviousTick_GPT(double time)
        {
            // A time exactly on a boundary belongs to the interval ending there.
            int piece;if(time>clock[Bin]&&time<=clock[Bin+1])piece=Bin;else{piece=System.Array.BinarySearch(clock,time);if(piece>=0)piece=System.Math.Max(0,piece-1);else piece=~piece-1;}
            // Returns one unit earlier, but never before that interval's start.
            double unit=tickGrid.Units[piece];return System.Math.Max(clock[piece],time-unit);
        }
        public void Bind_GPT(AggregateDynamicRouting routing)
        {
            // Shares are reloaded only when the bin changes.
            if(bound==Bin)return;bound=Bin;
            // An empty id stands for the origin when used as the source and for the sink when used
            // as the target. Each source row must sum to 1 within 1e-8.
            for(int s=0;s<Sending.Length;s++){double total=0;for(int o=0;o<Ratio.Length;o++){double share=routing.GetShare(Id,s==In.Length?"":In[s].Id,o==Out.Length?"":Out[o].Id,Bin);Shares[s*Ratio.Length+o]=share;total+=share;}if(System.Math.Abs(total-1)>1e-8)throw new System.InvalidOperationException("Routing row is not normalized.");}
        }
        public void AdvanceIdle_GPT(double time)
        {
            // Repeating the last values adds horizontal knots at the given time.
            foreach(var road in In)road.Exit.Add_GPT(time,road.Exit.LastValue);
            foreach(var road in Out)road.Entry.Add_GPT(time,road.Entry.LastValue);
            if(HasSource_GPT){Queue.Add_GPT(time,Queue.LastValue);Departures.Add_GPT(time,Departures.LastValue);Admissions.Add_GPT(time,Admissions.LastValue);}
            Time=time;
        }
    }
    private sealed class Road_GPT
    {
        public readonly FixedSignalGate_GPT? Gate;
        public readonly string Id;public readonly int Tail,Head;public readonly double Capacity,Storage,Free,MinimumTime;public readonly Curve_GPT Entry=new(),Exit=new();
        public readonly Envelope_GPT? Forward,Backward;public readonly bool Virtual;private readonly System.Collections.Generic.List<(double Time,bool Open)> openings=new(){(0,true)};
        /// <summary>
        /// Converts qmax from vehicles per hour to per second, and kmax per kilometre times length
        /// in metres into vehicles. Free is the traversal time in seconds at vmax, given in km/h. A
        /// virtual connector has unbounded capacity and storage and no envelopes.
        /// </summary>
        public Road_GPT(AggregateGltmArc p,int tail,int head,FixedSignalGate_GPT? gate){Gate=gate;Id=p.ArcId;Tail=tail;Head=head;var d=p.Diagram;Virtual=p.Performance==AggregateLinkPerformance.VirtualConnector;Capacity=Virtual?double.PositiveInfinity:d.qmax/3600.0;Storage=Virtual?double.PositiveInfinity:p.LengthMetres*d.kmax/1000.0;Free=p.LengthMetres*3.6/d.vmax;MinimumTime=Virtual?Free:p.LengthMetres*3.6/System.Math.Max(d.vmax,d.jwav);if(!Virtual){var kernel=new FundamentalDiagramKernel_GPT(d);Forward=new(p.LengthMetres,kernel,false);Backward=new(p.LengthMetres,kernel,true);}}
        public double Sending_GPT(double time)
        {
            if(!Virtual)return Forward!.Value_GPT(time);
            // A virtual road can send exactly what entered Free seconds earlier.
            return Entry.Value_GPT(System.Math.Max(0.0,time-Free));
        }
        public double Receiving_GPT(double time){if(!Virtual)return Backward!.Value_GPT(time);return double.PositiveInfinity;}
        /// <summary>
        /// Stores only changes of state, starting from open at time 0.
        /// </summary>
        public void Opportunity_GPT(double time,bool open){if(openings[^1].Open!=open)openings.Add((time,open));}
        public (PiecewiseAffineProfile Exit,System.Collections.Generic.IReadOnlyList<bool> Opportunities) ExitWithOpportunities_GPT(double end)
        {
            // With no recorded change, every exit segment gets the initial state.
            var exit=Exit.Finish_GPT(end);if(openings.Count==1)return(exit,Enumerable.Repeat(openings[0].Open,exit.Times.Count-1).ToArray());
            // The first pass counts the distinct times in the union of exit knots and change
            // times, so the arrays can be sized.
            var times=exit.Times;var values=exit.Values;int events=0,t=0,o=0;while(t<times.Count||o<openings.Count){var next=System.Math.Min(t<times.Count?times[t]:double.PositiveInfinity,o<openings.Count?openings[o].Time:double.PositiveInfinity);while(t<times.Count&&times[t]==next)t++;while(o<openings.Count&&openings[o].Time==next)o++;events++;}
            var knotTimes=new double[events];var knotValues=new double[events];var opportunities=new bool[events-1];t=0;o=0;int tPair=0;int currentOpen=0;
            for(int e=0;e<events;e++)
            {
                double next=System.Math.Min(t<times.Count?times[t]:double.PositiveInfinity,o<openings.Count?openings[o].Time:double.PositiveInfinity);
                while(t<times.Count&&times[t]==next)t++;
                while(o<openings.Count&&openings[o].Time==next)o++;
                while(tPair+1<times.Count&&times[tPair+1]<=next)tPair++;
                knotTimes[e]=next;
                // Times that exist only as change times get an exit value interpolated on the exit
                // segment around them.
                knotValues[e]=times[tPair]==next?values[tPair]:values[tPair]+(values[tPair+1]-values[tPair])*((next-times[tPair])/(times[tPair+1]-times[tPair]));
                while(currentOpen+1<openings.Count&&openings[currentOpen+1].Time<=next)currentOpen++;
                // Each segment takes the open state in force at its start time.
                if(e<opportunities.Length)opportunities[e]=openings[currentOpen].Open;
            }
            return(new PiecewiseAffineProfile(knotTimes,knotValues),opportunities);
        }
    }
    private sealed class Curve_GPT
    {
        private readonly System.Collections.Generic.List<double> times=new(){0},values=new(){0};private double lastTime,lastValue;public double LastValue=>lastValue;public double PreviousValue{get;private set;}
        public void Add_GPT(double time,double value)
        {
            // A repeat of the last knot is ignored, but any other non-increasing time throws.
            // PreviousValue is set before that check, including for repeats.
            PreviousValue=lastValue;if(time<=lastTime){if(time==lastTime&&System.Math.Abs(value-lastValue)<1e-9)return;throw new System.InvalidOperationException("Curve time did not increase.");}
            int last=times.Count-1;
            if(last>0)
            {
                double leftTime=times[last-1],leftValue=values[last-1];
                // If the last knot lies on the line from the one before it to the new point, it is
                // moved instead of a new knot being added. For example, adding (2,2) after
                // (0,0),(1,1) projects 1, so (1,1) becomes (2,2).
                double projected=leftValue+(value-leftValue)*(lastTime-leftTime)/(time-leftTime);
                if(System.Math.Abs(projected-lastValue)<=1e-10)
                {
                    times[last]=time;values[last]=value;lastTime=time;lastValue=value;return;
                }
            }
            times.Add(time);values.Add(value);lastTime=time;lastValue=value;
        }
        /// <summary>
        /// Times at or after the last knot return the last value, and earlier times interpolate
        /// linearly between knots.
        /// </summary>
        public double Value_GPT(double time){if(time>=lastTime)return lastValue;int pair=times.BinarySearch(time);if(pair>=0)return values[pair];pair=~pair-1;return values[pair]+(values[pair+1]-values[pair])*(time-times[pair])/(times[pair+1]-times[pair]);}
        /// <summary>
        /// The curve is extended flat to the end before the profile is built.
        /// </summary>
        public PiecewiseAffineProfile Finish_GPT(double end){if(lastTime<end)Add_GPT(end,lastValue);return new PiecewiseAffineProfile(times,values);}
    }
    private sealed class Envelope_GPT
    {
        /// <summary>
        /// fronts is a piecewise-linear function, with each entry giving a start time, a value
        /// there and a slope. cursor remembers the last lookup, so nearby queries scan few entries.
        /// </summary>
        private int cursor;private readonly double length,storage;private readonly FundamentalDiagramKernel_GPT diagram;private readonly bool backward;private readonly System.Collections.Generic.List<(double Time,double Input,double Rate)> fronts;private double rate;
        /// <summary>
        /// The backward envelope starts offset by the jam storage, so receiving is the upstream
        /// count plus the room; the forward envelope starts at zero.
        /// </summary>
        public Envelope_GPT(double length,FundamentalDiagramKernel_GPT diagram,bool backward){this.length=length;this.diagram=diagram;this.backward=backward;storage=backward?length*diagram.JamDensity_GPT/1000.0:0.0;fronts=new() { (0.0,storage,0.0) };}
        public double Value_GPT(double time)
        {
            int index=System.Math.Min(cursor,fronts.Count-1);while(index>0&&fronts[index].Time>time)index--;while(index+1<fronts.Count&&fronts[index+1].Time<=time)index++;cursor=index;var (ft,input,r)=fronts[index];
            return input+r*(time-ft);
        }
        public double Advance_GPT(double start,double end,double next,double inputAtStart)
        {
            // An unchanged rate adds no front and returns +∞, so no wake is scheduled.
            if(System.Math.Abs(next-rate)<=1e-12)return double.PositiveInfinity;rate=next;
            double flow=System.Math.Clamp(next*3600.0,0.0,diagram.Capacity_GPT);
            // The lag is the time for this flow to cross the road. It comes from the free-flow
            // density for the forward envelope and from the jam gap for the backward one. At zero
            // flow it is length over free speed or over wave speed.
            double lag=flow>1e-12?backward?length*(diagram.JamDensity_GPT-diagram.FromFlowToDensIpe_GPT(flow))/flow*3.6:length*diagram.FromFlowToDensIpo_GPT(flow)/flow*3.6:length*3.6/(backward?diagram.WaveSpeed_GPT:diagram.FreeSpeed_GPT);
            // The new front cannot start before this event's end.
            double candidate=System.Math.Max(start+lag,end);double changeTime,changeInput;
            while(true)
            {
                var (ft,input,r)=fronts[^1];double denom=r-next;if(System.Math.Abs(denom)<=1e-14)return double.PositiveInfinity;
                // The new line passes through (candidate, inputAtStart + storage) with slope next.
                // This solves for where it meets the last front, measured from that front's start.
                double local=(inputAtStart+storage-input-next*(candidate-ft))/denom;
                // The intersection is kept once it falls on or after the last front's start, or
                // when only the first front remains, clamped to that start.
                if(local>=-1e-10||fronts.Count==1){local=System.Math.Max(0.0,local);changeTime=ft+local;changeInput=input+r*local;break;}
                // A front whose start comes after the intersection is dropped, and the search
                // continues with the one before it.
                fronts.RemoveAt(fronts.Count-1);
            }
            // The returned time is when the new rate takes effect at the far end, which the caller
            // uses to wake the head node.
            fronts.Add((changeTime,changeInput,next));return changeTime;
        }
    }
}
