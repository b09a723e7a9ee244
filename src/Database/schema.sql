-- Backend schema for the app's data: tables, defaults, triggers, row-level security and RPC functions.
-- Runs on a hosted project of this kind (where roles anon/authenticated, auth.users and auth.uid() exist)
-- and on plain PostgreSQL 15, where the guarded blocks below create those pieces for the loopback stand-in
-- (stubs/Server), which sets the signed-in user per request with set_config('request.jwt.claim.sub', uid, true)
-- and SET LOCAL ROLE authenticated/anon inside a transaction.
-- Timestamps are timestamptz; clients read them as UTC text.

create extension if not exists pgcrypto;

-- ── roles and auth (only created where missing) ─────────────────────────────
do $$ begin
  if not exists (select 1 from pg_roles where rolname = 'anon') then create role anon nologin; end if;
  if not exists (select 1 from pg_roles where rolname = 'authenticated') then create role authenticated nologin; end if;
exception when duplicate_object or unique_violation then null;
end $$;

create schema if not exists auth;

do $$ begin
  if to_regclass('auth.users') is null then
    create table auth.users (
      id uuid primary key default gen_random_uuid(),
      email text unique,
      encrypted_password text,
      created_at timestamptz not null default now());
  end if;
  if to_regprocedure('auth.uid()') is null then
    create function auth.uid() returns uuid language sql stable as
      $f$ select nullif(current_setting('request.jwt.claim.sub', true), '')::uuid $f$;
    grant usage on schema auth to anon, authenticated;
    grant execute on function auth.uid() to anon, authenticated;
  end if;
end $$;

grant usage on schema public to anon, authenticated;

-- ── shared trigger functions ────────────────────────────────────────────────

-- Fills id / user_id / created_at / updated_at when a client sends them as null (or leaves them out).
create or replace function public.fill_row_defaults() returns trigger language plpgsql as $$
declare j jsonb := to_jsonb(new); d jsonb := '{}';
begin
  if j ? 'id' and j->>'id' is null then d := d || jsonb_build_object('id', gen_random_uuid()); end if;
  if j ? 'user_id' and j->>'user_id' is null then d := d || jsonb_build_object('user_id', auth.uid()); end if;
  if j ? 'created_at' and j->>'created_at' is null then d := d || jsonb_build_object('created_at', now()); end if;
  if j ? 'updated_at' and j->>'updated_at' is null then d := d || jsonb_build_object('updated_at', now()); end if;
  if d = '{}' then return new; end if;
  return jsonb_populate_record(new, d);
end $$;

-- memo_messages.updated_at drives the clients' delta sync: the server stamps it on every write.
create or replace function public.bump_updated_at() returns trigger language plpgsql as $$
begin
  new.updated_at := now();
  return new;
end $$;

-- A tombstone for every deleted memo (cascades included), read by the clients' delta sync.
create or replace function public.write_memo_tombstone() returns trigger language plpgsql
security definer set search_path = public as $$
begin
  insert into deleted_memos (id, user_id, deleted_at) values (old.id, old.user_id, now())
  on conflict (id) do update set user_id = excluded.user_id, deleted_at = excluded.deleted_at;
  return old;
end $$;

-- ── tables ──────────────────────────────────────────────────────────────────

create table if not exists public.profiles (
  id uuid primary key references auth.users (id) on delete cascade,
  name text not null default '',
  pin_key text,
  invite_code text,
  is_tester boolean not null default false,
  tester_key text,
  is_admin boolean not null default false,
  created_at timestamptz default now()
);

-- is_admin is set by an administrator only; client writes keep the stored value.
create or replace function public.protect_is_admin() returns trigger language plpgsql as $$
begin
  if current_user in ('anon', 'authenticated') then
    if tg_op = 'INSERT' then new.is_admin := false; else new.is_admin := old.is_admin; end if;
  end if;
  return new;
end $$;

create table if not exists public.projects (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  name text not null default '',
  icon text,
  color text,
  created_at timestamptz default now(),
  deleted_at timestamptz,
  archived_at timestamptz,
  locked_at timestamptz
);

-- No foreign keys between projects, folders and rooms: the trash deletes them independently.
create table if not exists public.folders (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  project_id uuid,
  name text not null default '',
  icon text,
  color text,
  created_at timestamptz default now(),
  deleted_at timestamptz
);

create table if not exists public.thread_rooms (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  title text not null default '',
  project_id uuid,
  folder_id uuid,
  pinned boolean default false,
  favorite boolean default false,
  is_quick_notes boolean default false,
  created_at timestamptz default now(),
  updated_at timestamptz default now(),
  deleted_at timestamptz
);

create table if not exists public.tags (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  name text,
  color text,
  sort_order integer default 0,
  created_at timestamptz default now()
);

create table if not exists public.memo_messages (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  thread_room_id uuid references public.thread_rooms (id) on delete cascade,
  content text,
  checked boolean default false,
  sort_order bigint,
  created_at timestamptz default now(),
  updated_at timestamptz default now(),
  has_attachment boolean default false,
  attachment_bytes bigint default 0,
  tag_id uuid references public.tags (id) on delete set null,
  tag_ids text,
  parent_id uuid
);
create index if not exists memo_messages_room_created on public.memo_messages (thread_room_id, created_at);
create index if not exists memo_messages_user_updated on public.memo_messages (user_id, updated_at, id);

create table if not exists public.deleted_memos (
  id uuid primary key,
  user_id uuid not null,
  deleted_at timestamptz not null default now()
);
create index if not exists deleted_memos_user_deleted on public.deleted_memos (user_id, deleted_at, id);

create table if not exists public.dev_requests (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  user_name text default '',
  content text default '',
  checked boolean default false,
  is_deleted boolean default false,
  created_at timestamptz default now()
);

create table if not exists public.invite_codes (
  code text primary key,
  is_active boolean not null default true,
  created_at timestamptz default now()
);

create table if not exists public.tester_keys (
  code text primary key,
  is_active boolean not null default true,
  created_at timestamptz default now()
);

create table if not exists public.groups (
  id uuid primary key default gen_random_uuid(),
  owner_id uuid not null default auth.uid(),
  name text not null default '',
  color text,
  join_code text unique,
  created_at timestamptz default now(),
  deleted_at timestamptz
);

create table if not exists public.group_members (
  group_id uuid not null references public.groups (id) on delete cascade,
  user_id uuid not null default auth.uid(),
  role text not null default 'member' check (role in ('owner', 'member')),
  display_name text,
  left_at timestamptz,
  created_at timestamptz default now(),
  primary key (group_id, user_id)
);

create table if not exists public.events (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  project_id uuid,
  group_id uuid references public.groups (id) on delete set null,
  updated_by uuid,
  title text,
  content text,
  start_at timestamptz,
  end_at timestamptz,
  notify boolean default true,
  notify_on_start boolean default true,
  notify_daily boolean default false,
  notify_on_end boolean default false,
  repeat_type text,
  repeat_days integer default 0,
  repeat_day_of_month integer default 1,
  created_at timestamptz default now(),
  updated_at timestamptz default now(),
  deleted_at timestamptz
);

create table if not exists public.public_holidays (
  id uuid primary key default gen_random_uuid(),
  country_code text not null,
  holiday_date date not null,
  name text,
  is_substitute boolean default false
);

create table if not exists public.weather_cache (
  id text primary key,
  nx integer,
  ny integer,
  base_date text,
  base_time text,
  t1h double precision,
  reh integer,
  rn1 double precision,
  pty integer,
  sky integer,
  updated_at timestamptz default now()
);

create table if not exists public.color_history (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  hex text,
  name text,
  created_at timestamptz default now()
);

create table if not exists public.clipboard_history (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  text text,
  copied_at timestamptz default now()
);

create table if not exists public.snippets (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  shortcut text,
  content text,
  sort_order integer default 0,
  created_at timestamptz default now()
);

create table if not exists public.rest_requests (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  name text,
  method text,
  url text,
  headers text,
  body text,
  sort_order integer default 0,
  created_at timestamptz default now()
);

create table if not exists public.timers (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  name text,
  total_seconds double precision default 0,
  is_stopwatch boolean default false,
  sort_order integer default 0,
  created_at timestamptz default now()
);

create table if not exists public.timer_states (
  user_id uuid primary key default auth.uid(),
  total_seconds double precision default 0,
  end_epoch bigint,
  remaining_seconds double precision default 0,
  paused boolean default false,
  done boolean default false,
  device_id text,
  updated_at timestamptz default now()
);

create table if not exists public.user_settings (
  user_id uuid primary key default auth.uid(),
  settings_json text,
  send_on_enter boolean,
  show_unread_badge boolean,
  double_click_to_check boolean,
  dash_separator boolean,
  close_to_tray boolean,
  auto_lock_enabled boolean,
  auto_lock_minutes integer,
  use_12_hour boolean,
  chat_left_align boolean,
  hide_message_time boolean,
  calendar_open boolean,
  theme text,
  updated_at timestamptz default now()
);

-- Share codes are readable by every signed-in user (import by code); room_id may be "".
create table if not exists public.memo_share_codes (
  code text primary key,
  user_id uuid not null default auth.uid(),
  room_id text,
  content text,
  title text,
  expires_at timestamptz,
  created_at timestamptz default now()
);
create index if not exists memo_share_codes_room on public.memo_share_codes (room_id);

create table if not exists public.notepad_content (
  room_id text primary key,
  user_id uuid not null default auth.uid(),
  content text,
  updated_at timestamptz default now()
);

create table if not exists public.sticky_notes (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid() references public.profiles (id) on delete cascade,
  title text default '',
  content text default '',
  sort_order integer default 0,
  bg_color text,
  is_floating boolean default false,
  float_x double precision,
  float_y double precision,
  float_width double precision,
  float_height double precision,
  font_size double precision,
  is_deleted boolean default false,
  created_at timestamptz default now(),
  updated_at timestamptz default now()
);

create table if not exists public.url_shortcuts (
  id uuid primary key default gen_random_uuid(),
  user_id uuid not null default auth.uid(),
  name text,
  url text,
  created_at timestamptz default now(),
  deleted_at timestamptz
);

-- Releases; the app reads the newest row (by created_at) and listens to its updates.
create table if not exists public.app_version (
  id uuid primary key default gen_random_uuid(),
  version text not null,
  notes text,
  is_urgent boolean not null default false,
  download_url text,
  created_at timestamptz default now()
);

-- ── triggers ────────────────────────────────────────────────────────────────
do $$
declare t text;
begin
  foreach t in array array['profiles','projects','folders','thread_rooms','tags','memo_messages','dev_requests',
    'groups','group_members','events','color_history','clipboard_history','snippets','rest_requests','timers',
    'timer_states','user_settings','memo_share_codes','notepad_content','sticky_notes','url_shortcuts','app_version',
    'weather_cache','invite_codes','tester_keys','public_holidays']
  loop
    execute format('drop trigger if exists fill_row_defaults on public.%I', t);
    execute format('create trigger fill_row_defaults before insert on public.%I for each row execute function public.fill_row_defaults()', t);
  end loop;
end $$;

drop trigger if exists protect_is_admin on public.profiles;
create trigger protect_is_admin before insert or update on public.profiles
  for each row execute function public.protect_is_admin();

drop trigger if exists bump_updated_at on public.memo_messages;
create trigger bump_updated_at before insert or update on public.memo_messages
  for each row execute function public.bump_updated_at();

drop trigger if exists write_memo_tombstone on public.memo_messages;
create trigger write_memo_tombstone after delete on public.memo_messages
  for each row execute function public.write_memo_tombstone();

-- A memo re-inserted under a deleted id is alive again.
create or replace function public.clear_memo_tombstone() returns trigger language plpgsql
security definer set search_path = public as $$
begin
  delete from deleted_memos where id = new.id;
  return new;
end $$;
drop trigger if exists clear_memo_tombstone on public.memo_messages;
create trigger clear_memo_tombstone after insert on public.memo_messages
  for each row execute function public.clear_memo_tombstone();

-- groups.join_code: 8 characters without look-alikes (I, O, 0, 1), unique.
create or replace function public.new_join_code() returns text language plpgsql
security definer set search_path = public as $$
declare alphabet text := 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789'; c text; b bytea;
begin
  loop
    b := gen_random_bytes(8);
    c := '';
    for i in 0..7 loop c := c || substr(alphabet, get_byte(b, i) % 32 + 1, 1); end loop;
    exit when not exists (select 1 from groups where join_code = c);
  end loop;
  return c;
end $$;

create or replace function public.fill_join_code() returns trigger language plpgsql as $$
begin
  if new.join_code is null or new.join_code = '' then new.join_code := public.new_join_code(); end if;
  return new;
end $$;
drop trigger if exists fill_join_code on public.groups;
create trigger fill_join_code before insert on public.groups
  for each row execute function public.fill_join_code();

-- ── helper predicates for policies (security definer: they read past RLS) ───
create or replace function public.is_admin() returns boolean language sql stable
security definer set search_path = public as $$
  select coalesce((select is_admin from profiles where id = auth.uid()), false)
$$;

create or replace function public.is_group_member(p_group_id uuid) returns boolean language sql stable
security definer set search_path = public as $$
  select exists (select 1 from group_members gm join groups g on g.id = gm.group_id
                 where gm.group_id = p_group_id and gm.user_id = auth.uid() and gm.left_at is null and g.deleted_at is null)
$$;

create or replace function public.is_group_owner(p_group_id uuid) returns boolean language sql stable
security definer set search_path = public as $$
  select exists (select 1 from groups where id = p_group_id and owner_id = auth.uid())
$$;

-- ── row-level security ──────────────────────────────────────────────────────
do $$
declare t text;
begin
  foreach t in array array['profiles','projects','folders','thread_rooms','tags','memo_messages','deleted_memos',
    'dev_requests','invite_codes','tester_keys','groups','group_members','events','public_holidays','weather_cache',
    'color_history','clipboard_history','snippets','rest_requests','timers','timer_states','user_settings',
    'memo_share_codes','notepad_content','sticky_notes','url_shortcuts','app_version']
  loop
    execute format('alter table public.%I enable row level security', t);
    execute format('grant select, insert, update, delete on public.%I to authenticated', t);
  end loop;
  -- Rows owned by the signed-in user through user_id.
  foreach t in array array['projects','folders','thread_rooms','tags','memo_messages','color_history',
    'clipboard_history','snippets','rest_requests','timers','timer_states','user_settings','notepad_content',
    'sticky_notes','url_shortcuts']
  loop
    execute format('drop policy if exists own_rows on public.%I', t);
    execute format('create policy own_rows on public.%I for all to authenticated using (user_id = auth.uid()) with check (user_id = auth.uid())', t);
  end loop;
  -- Reference data readable before sign-in.
  foreach t in array array['invite_codes','tester_keys','public_holidays','app_version']
  loop
    execute format('grant select on public.%I to anon', t);
    execute format('drop policy if exists read_all on public.%I', t);
    execute format('create policy read_all on public.%I for select to anon, authenticated using (true)', t);
  end loop;
end $$;

drop policy if exists own_tombstones on public.deleted_memos;
create policy own_tombstones on public.deleted_memos for select to authenticated using (user_id = auth.uid());

drop policy if exists profile_select on public.profiles;
create policy profile_select on public.profiles for select to authenticated using (id = auth.uid() or public.is_admin());
drop policy if exists profile_insert on public.profiles;
create policy profile_insert on public.profiles for insert to authenticated with check (id = auth.uid());
drop policy if exists profile_update on public.profiles;
create policy profile_update on public.profiles for update to authenticated using (id = auth.uid()) with check (id = auth.uid());

drop policy if exists dev_request_insert on public.dev_requests;
create policy dev_request_insert on public.dev_requests for insert to authenticated with check (user_id = auth.uid());
drop policy if exists dev_request_admin_read on public.dev_requests;
create policy dev_request_admin_read on public.dev_requests for select to authenticated using (public.is_admin());
drop policy if exists dev_request_admin_update on public.dev_requests;
create policy dev_request_admin_update on public.dev_requests for update to authenticated using (public.is_admin());

drop policy if exists weather_shared on public.weather_cache;
create policy weather_shared on public.weather_cache for all to authenticated using (true) with check (true);

drop policy if exists share_read on public.memo_share_codes;
create policy share_read on public.memo_share_codes for select to authenticated using (true);
drop policy if exists share_insert on public.memo_share_codes;
create policy share_insert on public.memo_share_codes for insert to authenticated with check (user_id = auth.uid());
drop policy if exists share_update on public.memo_share_codes;
create policy share_update on public.memo_share_codes for update to authenticated using (user_id = auth.uid()) with check (user_id = auth.uid());
drop policy if exists share_delete on public.memo_share_codes;
create policy share_delete on public.memo_share_codes for delete to authenticated using (user_id = auth.uid() or expires_at < now());

drop policy if exists event_read on public.events;
create policy event_read on public.events for select to authenticated
  using (user_id = auth.uid() or (group_id is not null and public.is_group_member(group_id)));
drop policy if exists event_insert on public.events;
create policy event_insert on public.events for insert to authenticated
  with check (user_id = auth.uid() and (group_id is null or public.is_group_member(group_id)));
drop policy if exists event_update on public.events;
create policy event_update on public.events for update to authenticated
  using (user_id = auth.uid() or (group_id is not null and public.is_group_member(group_id)))
  with check (user_id = auth.uid() or (group_id is not null and public.is_group_member(group_id)));
drop policy if exists event_delete on public.events;
create policy event_delete on public.events for delete to authenticated using (user_id = auth.uid());

drop policy if exists group_read on public.groups;
create policy group_read on public.groups for select to authenticated
  using (owner_id = auth.uid() or public.is_group_member(id));
drop policy if exists group_insert on public.groups;
create policy group_insert on public.groups for insert to authenticated with check (owner_id = auth.uid());
drop policy if exists group_update on public.groups;
create policy group_update on public.groups for update to authenticated using (owner_id = auth.uid()) with check (owner_id = auth.uid());

drop policy if exists member_read on public.group_members;
create policy member_read on public.group_members for select to authenticated using (user_id = auth.uid());
drop policy if exists member_insert on public.group_members;
create policy member_insert on public.group_members for insert to authenticated
  with check (user_id = auth.uid() and public.is_group_owner(group_id));
drop policy if exists member_update on public.group_members;
create policy member_update on public.group_members for update to authenticated
  using (user_id = auth.uid()) with check (user_id = auth.uid());

-- ── RPC functions ───────────────────────────────────────────────────────────

create or replace function public.get_user_storage_bytes(p_user_id uuid) returns bigint language sql stable
security definer set search_path = public as $$
  select coalesce(sum(attachment_bytes), 0)::bigint from memo_messages
  where user_id = p_user_id and (p_user_id = auth.uid() or public.is_admin())
$$;

create or replace function public.get_admin_stats() returns json language plpgsql stable
security definer set search_path = public as $$
begin
  if not public.is_admin() then raise exception 'NOT_ADMIN'; end if;
  return json_build_object(
    'user_count', (select count(*) from profiles),
    'message_count', (select count(*) from memo_messages),
    'total_attachment_bytes', (select coalesce(sum(attachment_bytes), 0)::bigint from memo_messages),
    'attachment_count', (select count(*) from memo_messages where has_attachment),
    'project_count', (select count(*) from projects),
    'folder_count', (select count(*) from folders),
    'db_size_bytes', pg_database_size(current_database()),
    'per_user_storage', coalesce((
      select json_agg(json_build_object('user_id', p.id, 'name', p.name,
               'storage_bytes', coalesce(m.bytes, 0), 'message_count', coalesce(m.cnt, 0))
             order by coalesce(m.bytes, 0) desc)
      from profiles p
      left join (select user_id, sum(attachment_bytes)::bigint bytes, count(*) cnt from memo_messages group by user_id) m
        on m.user_id = p.id), '[]'::json));
end $$;

create or replace function public.get_admin_growth_stats() returns json language plpgsql stable
security definer set search_path = public as $$
begin
  if not public.is_admin() then raise exception 'NOT_ADMIN'; end if;
  return json_build_object('daily_stats', (
    select json_agg(json_build_object('day', to_char(d, 'YYYY-MM-DD'),
             'msg_count', coalesce(m.cnt, 0), 'bytes_added', coalesce(m.bytes, 0)) order by d)
    from generate_series(current_date - 29, current_date, interval '1 day') d
    left join (select (created_at at time zone 'UTC')::date as day, count(*) as cnt, sum(attachment_bytes)::bigint as bytes
               from memo_messages where created_at >= current_date - 29 group by 1) m on m.day = d::date));
end $$;

create or replace function public.get_admin_active_users()
returns table (user_id uuid, name text, activity_count bigint, last_activity_at timestamptz) language plpgsql stable
security definer set search_path = public as $$
begin
  if not public.is_admin() then raise exception 'NOT_ADMIN'; end if;
  return query
    select m.user_id, coalesce(p.name, ''), count(*), max(m.updated_at)
    from memo_messages m left join profiles p on p.id = m.user_id
    where m.updated_at > now() - interval '7 days'
    group by m.user_id, p.name
    order by max(m.updated_at) desc;
end $$;

create or replace function public.list_group_members(p_group_id uuid)
returns table (user_id uuid, user_name text, role text) language sql stable
security definer set search_path = public as $$
  select gm.user_id, coalesce(nullif(gm.display_name, ''), p.name, ''), gm.role
  from group_members gm left join profiles p on p.id = gm.user_id
  where gm.group_id = p_group_id and gm.left_at is null
    and (public.is_group_member(p_group_id) or public.is_group_owner(p_group_id))
  order by gm.role = 'owner' desc, gm.created_at
$$;

create or replace function public.remove_group_member(p_group_id uuid, p_user_id uuid) returns void language plpgsql
security definer set search_path = public as $$
begin
  if not public.is_group_owner(p_group_id) then raise exception 'NOT_OWNER'; end if;
  if p_user_id = auth.uid() then raise exception 'CANNOT_REMOVE_SELF'; end if;
  update group_members set left_at = now() where group_id = p_group_id and user_id = p_user_id and left_at is null;
end $$;

create or replace function public.transfer_group_ownership(p_group_id uuid, p_new_owner uuid) returns void language plpgsql
security definer set search_path = public as $$
begin
  if not public.is_group_owner(p_group_id) then raise exception 'NOT_OWNER'; end if;
  if p_new_owner = auth.uid() then raise exception 'ALREADY_OWNER'; end if;
  if not exists (select 1 from group_members where group_id = p_group_id and user_id = p_new_owner and left_at is null) then
    raise exception 'NOT_A_MEMBER';
  end if;
  update groups set owner_id = p_new_owner where id = p_group_id;
  update group_members set role = 'member' where group_id = p_group_id and user_id = auth.uid();
  update group_members set role = 'owner' where group_id = p_group_id and user_id = p_new_owner;
end $$;

create or replace function public.join_group_by_code(p_code text, p_display_name text default null)
returns table (group_name text) language plpgsql
security definer set search_path = public as $$
declare g groups%rowtype;
begin
  select * into g from groups where join_code = upper(trim(p_code)) and deleted_at is null;
  if not found then raise exception 'INVALID_CODE'; end if;
  if exists (select 1 from group_members where group_id = g.id and user_id = auth.uid() and left_at is null) then
    raise exception 'ALREADY_MEMBER';
  end if;
  insert into group_members (group_id, user_id, role, display_name)
  values (g.id, auth.uid(), 'member', nullif(trim(p_display_name), ''))
  on conflict (group_id, user_id) do update
    set left_at = null, role = 'member', display_name = excluded.display_name;
  return query select g.name;
end $$;

create or replace function public.regenerate_group_join_code(p_group_id uuid) returns text language plpgsql
security definer set search_path = public as $$
declare c text;
begin
  if not public.is_group_owner(p_group_id) then raise exception 'NOT_OWNER'; end if;
  c := public.new_join_code();
  update groups set join_code = c where id = p_group_id;
  return c;
end $$;

do $$
declare f text;
begin
  foreach f in array array['get_user_storage_bytes(uuid)','get_admin_stats()','get_admin_growth_stats()',
    'get_admin_active_users()','list_group_members(uuid)','remove_group_member(uuid,uuid)',
    'transfer_group_ownership(uuid,uuid)','join_group_by_code(text,text)','regenerate_group_join_code(uuid)']
  loop
    execute format('revoke execute on function public.%s from public, anon', f);
    execute format('grant execute on function public.%s to authenticated', f);
  end loop;
end $$;
