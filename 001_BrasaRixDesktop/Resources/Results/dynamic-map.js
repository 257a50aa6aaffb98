// Plain stand-in for the Results Studio dynamic map: a saved dynamic result (dynamic_map) drawn one
// interval at a time, arcs coloured by their entries in that interval or, in particle mode, the
// vehicles on them as points; the frame slider, clock and play button step through the intervals.
globalThis.brasaRixDynamicMap = (() => {
  let data = null, sampler = null, timer = null;
  const $ = id => document.getElementById(id);
  const clock = seconds => new Date((seconds ?? 0) * 1000).toISOString().substring(11, 19);
  const draw = () => {
    if (!data) return;
    const k = +$('dynamic-frame').value, bounds = data.intervalBoundariesSeconds ?? [];
    $('dynamic-clock').textContent = clock(bounds[k]) + ' – ' + clock(bounds[k + 1]);
    const projection = brasaRixTrafficMap.draw($('dynamic-map'), data.features ?? [], f => f.properties.entries?.[k]);
    const points = $('dynamic-mode').value === 'particles' && sampler ? sampler(bounds[k] ?? 0) : [];
    d3.select($('dynamic-map')).selectAll('circle').data(points).join('circle').attr('r', 2).attr('fill', '#1f5f8b')
      .attr('cx', p => projection(p)[0]).attr('cy', p => projection(p)[1]);
  };
  const stop = () => { clearInterval(timer); timer = null; $('dynamic-play').textContent = 'Play'; };
  return {
    show(result) {
      data = result;
      sampler = result.features?.some(f => f.properties.entries) ? createDynamicParticleSampler(result) : null;
      $('dynamic-mode').querySelector('option[value=particles]').disabled = !sampler;
      $('dynamic-frame').max = String(Math.max(0, (result.intervalBoundariesSeconds?.length ?? 1) - 2));
      $('dynamic-frame').oninput = draw;
      $('dynamic-mode').onchange = draw;
      $('dynamic-play').onclick = () => {
        if (timer) { stop(); return; }
        $('dynamic-play').textContent = 'Pause';
        timer = setInterval(() => {
          const frame = $('dynamic-frame');
          if (+frame.value >= +frame.max) { stop(); return; }
          frame.value = String(+frame.value + 1);
          draw();
        }, 1000 / +$('dynamic-rate').value);
      };
      draw();
    }
  };
})();
