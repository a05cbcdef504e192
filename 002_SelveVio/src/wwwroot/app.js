// Scrolls the table with the given id (inside its scroll container) to its last row.
function scrollTableToLastRow(id) {
  const table = document.getElementById(id);
  if (!table) return;
  table.parentElement.scrollTop = table.parentElement.scrollHeight;
}

// Dialogs marked draggable move by their header.
document.addEventListener('pointerdown', e => {
  const header = e.target.closest('.draggable .modal-header');
  if (!header || e.target.closest('button')) return;
  const dialog = header.closest('.draggable').querySelector('.modal-dialog');
  const start = { x: e.clientX - (+dialog.dataset.dx || 0), y: e.clientY - (+dialog.dataset.dy || 0) };
  const move = m => {
    dialog.dataset.dx = m.clientX - start.x;
    dialog.dataset.dy = m.clientY - start.y;
    dialog.style.transform = `translate(${dialog.dataset.dx}px, ${dialog.dataset.dy}px)`;
  };
  document.addEventListener('pointermove', move);
  document.addEventListener('pointerup', () => document.removeEventListener('pointermove', move), { once: true });
});
