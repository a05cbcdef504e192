// Chart part of the Blazor.Bootstrap stand-in: LineChart hands its data and options (JSON) to chart.js (window.Chart, npm chart.js).
window.blazorBootstrapChart = {
  charts: {},
  options(json) { const o = JSON.parse(json); if (o.animation === 0) o.animation = false; return o; },
  initialize(id, type, data, options) {
    const canvas = document.getElementById(id);
    if (!canvas) return;
    if (this.charts[id]) this.charts[id].destroy();
    this.charts[id] = new Chart(canvas, { type: type, data: JSON.parse(data), options: this.options(options) });
  },
  update(id, type, data, options) {
    const chart = this.charts[id];
    if (!chart) return this.initialize(id, type, data, options);
    chart.data = JSON.parse(data);
    chart.options = this.options(options);
    chart.update();
  }
};
